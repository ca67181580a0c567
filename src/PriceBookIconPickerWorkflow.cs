/*
 * Holds a fixed catalog of price book icons and the view model that lets a user search it and pick
 * one. PriceBookIconCatalog.Resolve maps a stored key to a catalog entry and falls back to a
 * default. The workflow wraps each catalog entry once in a PriceBookIconOption and filters those
 * into Options from SearchText. It tracks one selected option, and each option's IsSelected flag
 * mirrors SelectedOption. Open must run before the picker shows, because it resets the search,
 * shows the picker, selects the resolved current key and fills Options; Close hides the picker and
 * clears the search but keeps the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
namespace MelreVo
{
    /// <summary>
    /// Keywords is a space-separated word list that PriceBookIconOption folds into its lowercase
    /// search text.
    /// </summary>
    public sealed record PriceBookIconDefinition(string Key, string Name, string Glyph, string Group, string Keywords);
    public static class PriceBookIconCatalog
    {
        /// <summary>
        /// These are the fallback keys for Resolve. Both appear in All, so the fallback lookup in
        /// Resolve always finds an entry.
        /// </summary>
        public const string DefaultCategoryKey = "category"; public const string DefaultItemKey = "service";
        /// <summary>
        /// Trims and lowercases the key, then returns the first entry with exactly that key.
        /// Otherwise it returns the category default for parents and the service default for items.
        /// For example, " Oil " resolves to the oil entry, while null or "unknown" resolves to
        /// service, or to category when isParent is true.
        /// </summary>
        public static PriceBookIconDefinition Resolve(string? key, bool isParent=false) { string normalized=(key??"").Trim().ToLowerInvariant(); return All.FirstOrDefault(option=>option.Key==normalized) ?? All.First(option=>option.Key==(isParent?DefaultCategoryKey:DefaultItemKey)); }
        /// <summary>
        /// The workflow copies this list in order, so this order is the picker's display order.
        /// Every key is lowercase, which lets the lowercased lookup in Resolve match it.
        /// </summary>
        public static IReadOnlyList<PriceBookIconDefinition> All { get; } = new[]
        {
new PriceBookIconDefinition("category","Category","\uE8B7","General","folder menu list organize")
,
new PriceBookIconDefinition("service","Service","\uE8D4","General","service repair wrench item")
,
new PriceBookIconDefinition("vehicle","Vehicle","\uE804","Vehicle","car vehicle auto")
,
new PriceBookIconDefinition("oil","Oil","\uE9CE","Fluids","oil bottle change lubricant")
,
new PriceBookIconDefinition("filter","Filter","\uE9D9","Parts","oil air cabin filter")
,
new PriceBookIconDefinition("tools","Tools","\uE90F","General","tools wrench maintenance repair")
,
new PriceBookIconDefinition("inspection","Inspection","\uE73E","General","inspection checklist review")
,
new PriceBookIconDefinition("parts","Parts","\uE7B8","Parts","part package component inventory")
,
new PriceBookIconDefinition("tire","Tire","\uE7C1","Vehicle","tire wheel rotation pressure")
,
new PriceBookIconDefinition("brakes","Brakes","\uEA39","Vehicle","brake rotor pad safety")
,
new PriceBookIconDefinition("battery","Battery","\uE945","Vehicle","battery electrical charging")
,
new PriceBookIconDefinition("fluid","Fluid","\uE90F","Fluids","fluid coolant transmission steering")
,
new PriceBookIconDefinition("spark","Ignition","\uE945","Parts","spark plug ignition electrical")
,
new PriceBookIconDefinition("shield","Shield","\uEA18","Vehicle","shield skid protection")
,
new PriceBookIconDefinition("receipt","Receipt","\uE8A5","Business","receipt invoice document")
,
new PriceBookIconDefinition("price","Price","\uE8EC","Business","price tag dollar charge")
,
new PriceBookIconDefinition("shop","Shop","\uE80F","Business","shop store building")
,
new PriceBookIconDefinition("customer","Customer","\uE77B","Business","customer person account")
,
new PriceBookIconDefinition("fleet","Fleet","\uE716","Business","fleet business vehicles")
,
new PriceBookIconDefinition("clock","Labor","\uE823","Business","clock time labor")
,
new PriceBookIconDefinition("calendar","Schedule","\uE787","Business","calendar schedule appointment")
,
new PriceBookIconDefinition("star","Featured","\uE735","General","star favorite featured")
,
new PriceBookIconDefinition("check","Approved","\uE73E","General","check approved complete")
,
new PriceBookIconDefinition("plus","Add-on","\uE710","General","plus add addon")
,
new PriceBookIconDefinition("clean","Cleaning","\uE71D","Service","clean wash detail")
,
new PriceBookIconDefinition("warning","Warning","\uE7BA","General","warning attention safety")
,
new PriceBookIconDefinition("info","Information","\uE946","General","information note")
,
new PriceBookIconDefinition("settings","Settings","\uE713","General","settings configure options")
,
new PriceBookIconDefinition("appointment","Appointment","\uE787","Business","appointment booking calendar schedule")
,
new PriceBookIconDefinition("history","History","\uE81C","Business","history recent activity log")
,
new PriceBookIconDefinition("location","Location","\uE707","Business","location map pin address")
,
new PriceBookIconDefinition("phone","Phone","\uE717","Business","phone call contact")
,
new PriceBookIconDefinition("email","Email","\uE715","Business","email mail contact")
,
new PriceBookIconDefinition("message","Message","\uE8BD","Business","message chat conversation")
,
new PriceBookIconDefinition("document","Document","\uE7C3","Business","document file form")
,
new PriceBookIconDefinition("clipboard","Clipboard","\uE77F","Business","clipboard work order checklist")
,
new PriceBookIconDefinition("camera","Camera","\uE722","Business","camera inspection photo")
,
new PriceBookIconDefinition("photo","Photo","\uE8B9","Business","photo image gallery")
,
new PriceBookIconDefinition("upload","Upload","\uE898","Business","upload send import")
,
new PriceBookIconDefinition("download","Download","\uE896","Business","download receive export")
,
new PriceBookIconDefinition("print","Print","\uE749","Business","print printer receipt invoice")
,
new PriceBookIconDefinition("barcode","Barcode","\uE719","Business","barcode scan sku inventory")
,
new PriceBookIconDefinition("search","Lookup","\uE721","General","search lookup find")
,
new PriceBookIconDefinition("dashboard","Dashboard","\uE80F","Business","dashboard overview summary")
,
new PriceBookIconDefinition("chart","Chart","\uE9D2","Business","chart analytics performance")
,
new PriceBookIconDefinition("report","Report","\uE9F9","Business","report statement analytics")
,
new PriceBookIconDefinition("inventory","Inventory","\uE7B8","Parts","inventory stock shelf")
,
new PriceBookIconDefinition("package","Package","\uE7B8","Parts","package box bundle kit")
,
new PriceBookIconDefinition("delivery","Delivery","\uE806","Vehicle","delivery shipment transport")
,
new PriceBookIconDefinition("truck","Truck","\uE806","Vehicle","truck commercial vehicle")
,
new PriceBookIconDefinition("towing","Towing","\uE804","Vehicle","tow towing roadside vehicle")
,
new PriceBookIconDefinition("fuel","Fuel","\uE7C1","Vehicle","fuel gas diesel gasoline")
,
new PriceBookIconDefinition("engine","Engine","\uE9D9","Vehicle","engine motor powertrain")
,
new PriceBookIconDefinition("transmission","Transmission","\uE9D2","Vehicle","transmission gearbox drivetrain")
,
new PriceBookIconDefinition("coolant","Coolant","\uE9CE","Fluids","coolant antifreeze radiator fluid")
,
new PriceBookIconDefinition("washer","Washer Fluid","\uE71D","Fluids","washer windshield fluid clean")
,
new PriceBookIconDefinition("steering","Steering","\uE7C1","Vehicle","steering wheel power steering")
,
new PriceBookIconDefinition("suspension","Suspension","\uEA39","Vehicle","suspension shock strut spring")
,
new PriceBookIconDefinition("alignment","Alignment","\uE7C1","Vehicle","alignment wheel steering")
,
new PriceBookIconDefinition("exhaust","Exhaust","\uE9CE","Vehicle","exhaust muffler emissions")
,
new PriceBookIconDefinition("climate","Air Conditioning","\uE9CA","Vehicle","air conditioning ac climate cold")
,
new PriceBookIconDefinition("heating","Heating","\uE9CA","Vehicle","heating heater climate warm")
,
new PriceBookIconDefinition("wiper","Wipers","\uE71D","Vehicle","wiper windshield blade rain")
,
new PriceBookIconDefinition("lights","Lights","\uE706","Vehicle","light headlight lighting lamp")
,
new PriceBookIconDefinition("bulb","Bulb","\uEA80","Parts","bulb light lamp electrical")
,
new PriceBookIconDefinition("key","Key","\uE8D7","Vehicle","key ignition access")
,
new PriceBookIconDefinition("locked","Locked","\uE72E","General","locked secure protected")
,
new PriceBookIconDefinition("unlocked","Unlocked","\uE785","General","unlocked open access")
,
new PriceBookIconDefinition("safety","Safety","\uEA18","Vehicle","safety protection secure")
,
new PriceBookIconDefinition("lift","Vehicle Lift","\uE804","Shop","vehicle lift hoist bay")
,
new PriceBookIconDefinition("diagnostic","Diagnostics","\uE9D9","Service","diagnostic trouble code testing")
,
new PriceBookIconDefinition("scan","Scan","\uE8FE","Service","scan diagnostic barcode inspect")
,
new PriceBookIconDefinition("computer","Computer","\uE7E8","Business","computer workstation software")
,
new PriceBookIconDefinition("mobile","Mobile","\uE8EA","Business","mobile phone device")
,
new PriceBookIconDefinition("payment","Payment","\uE8C7","Business","payment checkout tender")
,
new PriceBookIconDefinition("card","Card","\uE8C7","Business","credit debit payment card")
,
new PriceBookIconDefinition("cash","Cash","\uE8EC","Business","cash money payment")
,
new PriceBookIconDefinition("discount","Discount","\uE8EC","Business","discount promotion price savings")
,
new PriceBookIconDefinition("coupon","Coupon","\uE8EC","Business","coupon voucher promotion")
,
new PriceBookIconDefinition("warranty","Warranty","\uEA18","Business","warranty guarantee coverage")
,
new PriceBookIconDefinition("recycle","Recycle","\uE74D","Service","recycle disposal environmental")
,
new PriceBookIconDefinition("eco","Eco","\uE8BE","Service","eco green environment")
,
new PriceBookIconDefinition("snow","Snow","\uE9C8","Weather","snow winter cold")
,
new PriceBookIconDefinition("sun","Sun","\uE706","Weather","sun summer heat")
,
new PriceBookIconDefinition("rain","Rain","\uE9C7","Weather","rain wet weather")
,
new PriceBookIconDefinition("road","Road","\uE7C1","Vehicle","road trip highway")
,
new PriceBookIconDefinition("speed","Speed","\uE9D2","Vehicle","speed performance gauge")
,
new PriceBookIconDefinition("mileage","Mileage","\uE823","Vehicle","mileage odometer distance")
,
new PriceBookIconDefinition("technician","Technician","\uE77B","Shop","technician mechanic employee")
,
new PriceBookIconDefinition("team","Team","\uE716","Shop","team staff employees")
,
new PriceBookIconDefinition("note","Note","\uE70B","General","note memo comment")
,
new PriceBookIconDefinition("help","Help","\uE897","General","help support question")

        };
    }
    /// <summary>
    /// This is the per-entry view model the picker lists. SearchText is built once, in lowercase,
    /// from the name, group and keywords, so filtering needs no casing work on each keystroke.
    /// </summary>
    public sealed class PriceBookIconOption : ObservableViewModel
    {
        public PriceBookIconOption(PriceBookIconDefinition definition){ Key=definition.Key; Name=definition.Name; Glyph=definition.Glyph; Group=definition.Group; SearchText=$"{definition.Name} {definition.Group} {definition.Keywords}".ToLowerInvariant(); }
        public string Key{get;} public string Name{get;} public string Glyph{get;} public string Group{get;} public string SearchText{get;}
        /// <summary>
        /// IsSelected changes only through SetSelected, and the workflow uses it so that at most
        /// one option is flagged at a time.
        /// </summary>
        private bool isSelected; public bool IsSelected{get=>isSelected;private set=>SetProperty(ref isSelected,value);} internal void SetSelected(bool value)=>IsSelected=value;
    }
    public sealed class PriceBookIconPickerWorkflow : ObservableViewModel
    {
        /// <summary>
        /// allOptions is built once per workflow from the catalog and is never reassigned. Options
        /// and the selection point at these same instances, which lets Select compare options by
        /// reference.
        /// </summary>
        private readonly List<PriceBookIconOption> allOptions=PriceBookIconCatalog.All.Select(definition=>new PriceBookIconOption(definition)).ToList(); private bool isOpen; private string searchText=""; private PriceBookIconOption? selectedOption;
        /// <summary>
        /// This is the filtered view of allOptions that the view binds to. It is cleared and
        /// refilled rather than replaced, so bindings to it stay attached.
        /// </summary>
        public ObservableCollection<PriceBookIconOption> Options{get;}=new ObservableCollection<PriceBookIconOption>();
        /// <summary>
        /// The setter also raises Visibility, because Visibility is computed from IsOpen and has no
        /// setter of its own.
        /// </summary>
        public bool IsOpen{get=>isOpen;private set{if(SetProperty(ref isOpen,value))OnPropertyChanged(nameof(Visibility));}}
        public Visibility Visibility=>IsOpen?Visibility.Visible:Visibility.Collapsed;
        /// <summary>
        /// Null is stored as an empty string. A changed value refilters Options at once, and
        /// setting the same value again does nothing.
        /// </summary>
        public string SearchText{get=>searchText;set{if(SetProperty(ref searchText,value??""))RefreshOptions();}}
        /// <summary>
        /// The dependent display properties and CanApply are raised only on a real change, because
        /// they are all computed from this field.
        /// </summary>
        public PriceBookIconOption? SelectedOption{get=>selectedOption;private set{if(!SetProperty(ref selectedOption,value))return;OnPropertyChanged(nameof(SelectedName));OnPropertyChanged(nameof(SelectedGlyph));OnPropertyChanged(nameof(SelectedGroup));OnPropertyChanged(nameof(CanApply));}}
        public string SelectedName=>SelectedOption?.Name??"Choose an icon";
        /// <summary>
        /// With no selection, the preview falls back to the glyph of Resolve(null), which is the
        /// service entry.
        /// </summary>
        public string SelectedGlyph=>SelectedOption?.Glyph??PriceBookIconCatalog.Resolve(null).Glyph;
        public string SelectedGroup=>SelectedOption?.Group??"Built-in library";
        public bool CanApply=>SelectedOption!=null;
        /// <summary>
        /// The singular form is used only for exactly one match. Other counts are formatted with
        /// group separators for the current culture, giving for example "0 built-in icons".
        /// </summary>
        public string ResultText=>Options.Count==1?"1 built-in icon":$"{Options.Count:N0} built-in icons";
        /// <summary>
        /// The explicit RefreshOptions is needed because setting SearchText to "" when it is
        /// already empty raises nothing, which would leave Options stale, or empty on the first
        /// open. The current key is resolved first, so an unknown or blank key still opens with the
        /// default icon selected.
        /// </summary>
        public void Open(string? currentKey,bool isParent){SearchText="";IsOpen=true;Select(PriceBookIconCatalog.Resolve(currentKey,isParent).Key);RefreshOptions();}
        /// <summary>
        /// The selection is kept. Clearing SearchText refilters Options only if a search had been
        /// typed.
        /// </summary>
        public void Close(){IsOpen=false;SearchText="";}
        /// <summary>
        /// Matches the key without regard to case. If nothing matches, every option is deselected
        /// and SelectedOption becomes null, which turns CanApply off. The loop runs over
        /// allOptions, so options hidden by the filter also get their flag updated.
        /// </summary>
        public void Select(string key){var selected=allOptions.FirstOrDefault(option=>string.Equals(option.Key,key,StringComparison.OrdinalIgnoreCase));foreach(var option in allOptions)option.SetSelected(ReferenceEquals(option,selected));SelectedOption=selected;}
        /// <summary>
        /// Matches the lowercased query as an ordinal substring of each prebuilt SearchText and
        /// keeps catalog order. For example, " Oil " becomes "oil", which keeps Oil through its
        /// name and Filter through its keywords. An empty or whitespace-only query keeps every
        /// option.
        /// </summary>
        private void RefreshOptions(){var query=SearchText.Trim().ToLowerInvariant();Options.Clear();foreach(var option in allOptions.Where(option=>query.Length==0||option.SearchText.Contains(query,StringComparison.Ordinal)))Options.Add(option);OnPropertyChanged(nameof(ResultText));}
    }
}
