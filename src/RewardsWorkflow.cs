/*
 * Holds the rewards overlay view model, a generation-based HttpClient pool, and small policies for
 * saved vehicle plates and scanned VIN matching. The two overlay views only load their XAML.
 * RewardsWorkflow keeps the overlay, busy and statement flags together with the latest
 * RewardStatus, derives every label and Visibility from them, and re-announces all of them through
 * RefreshPresentation after state changes. RotatingHttpClientPool hands out leases on its current
 * client. A caller whose request failed passes its lease's generation to Rotate, and each retired
 * client is disposed once its last lease comes back. The static policies are pure functions over
 * VehicleSummary values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO.Pipes;

namespace MelreVo;
	/// <summary>
	/// RewardsOverlayView.xaml 的交互逻辑
	/// </summary>
	public partial class RewardsOverlayView : UserControl
	{
		public RewardsOverlayView()
		{
			InitializeComponent();
		}
	}
	/// <summary>
	/// RewardStatementPromptOverlayView.xaml 的交互逻辑
	/// </summary>
	public partial class RewardStatementPromptOverlayView : UserControl
	{
		public RewardStatementPromptOverlayView()
		{
			InitializeComponent();
		}
	}
	/// <summary>
	/// Every display property is computed from a few flags and Status, none of them backed by its
	/// own change notification, so RefreshPresentation must run after any state change for bindings
	/// to update.
	/// </summary>
	public sealed class RewardsWorkflow : ObservableViewModel
	{
		private bool overlayOpen;
		private bool statementOpen;
		private bool busy;
		public RewardStatus? Status { get; private set; }
		public RewardStatus? PendingStatement { get; private set; }
		public ObservableCollection<RewardProgramSummary> Programs { get; } = new();
		/// <summary>
		/// The presentation refreshes only when the busy value actually changes.
		/// </summary>
		public bool Busy { get => busy; set { if(SetProperty(ref busy, value)) RefreshPresentation(); } }
		/// <summary>
		/// Null is stored as an empty string, and StatusMessageVisibility is re-announced only on a
		/// real change.
		/// </summary>
		public string StatusMessage { get => statusMessage; set { if(SetProperty(ref statusMessage, value ?? "")) OnPropertyChanged(nameof(StatusMessageVisibility)); } }
		public Visibility OverlayVisibility => overlayOpen ? Visibility.Visible : Visibility.Collapsed;
		public Visibility StatementVisibility => statementOpen ? Visibility.Visible : Visibility.Collapsed;
		public Visibility BusyVisibility => Busy ? Visibility.Visible : Visibility.Collapsed;
		public Visibility ProgramListVisibility => Busy || Programs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
		public Visibility EmptyVisibility => Busy || Programs.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
		public Visibility EnrollmentVisibility => Status is { Enrolled: true } ? Visibility.Visible : Visibility.Collapsed;
		public Visibility ApplyVisibility => Status?.CanApply == true ? Visibility.Visible : Visibility.Collapsed;
		public Visibility UnapplyVisibility => Status?.RewardApplied == true ? Visibility.Visible : Visibility.Collapsed;
		public Visibility StatusMessageVisibility => string.IsNullOrWhiteSpace(StatusMessage) ? Visibility.Collapsed : Visibility.Visible;
		public string ApplyButtonText => "Apply " + ValueLabel() + " Reward";
		public string ModalTitle => Status is { Enrolled: true } ? "Customer Rewards" : "Enroll in Rewards";
		public string ModalSubtitle => Status is { Enrolled: true } ? Status.Program?.RewardLabel ?? "Active milestone" : "Choose one active program for this customer.";
		/// <summary>
		/// For example, 2 available rewards with 3 of 5 visits gives "2 rewards available · 3 of 5
		/// toward next". With no rewards available, only the visit progress is shown.
		/// </summary>
		public string ProgressText => Status is not { Enrolled: true } ? "Not enrolled" : Status.AvailableRewards > 0 ? $"{Status.AvailableRewards} reward{(Status.AvailableRewards == 1 ? "" : "s")} available · {Status.ProgressVisits} of {Status.RequiredVisits} toward next" : $"{Status.ProgressVisits} of {Status.RequiredVisits} visits toward next reward";
		/// <summary>
		/// A missing Status gives 0, and any value outside 0–100 is clamped into that range.
		/// </summary>
		public double ProgressPercent => Math.Clamp(Status?.Percent ?? 0, 0, 100);
		public string StatementTitle => PendingStatement?.RewardApplied == true ? "Reward used today" : "Rewards milestone updated";
		public string StatementMessage => PendingStatement is { } result ? result.RewardApplied ? "The earned reward was applied. Any other earned rewards remain available." : result.Earned ? "The customer has earned a $10 Reward Discount for the next eligible invoice." : $"Progress is now {result.Visits} of {result.RequiredVisits} visits." : "";
		public void Open() { overlayOpen = true; StatusMessage = ""; RefreshPresentation(); }
		public void Close() { overlayOpen = false; StatusMessage = ""; RefreshPresentation(); }
		/// <summary>
		/// Replaces the program list entirely with the programs from the new status; a null list
		/// leaves it empty.
		/// </summary>
		public void ApplyStatus(RewardStatus next)
		{
			Status = next;
			Programs.Clear();
			foreach(var program in next.Programs ?? Array.Empty<RewardProgramSummary>()) Programs.Add(program);
			RefreshPresentation();
		}
		/// <summary>
		/// ApplyStatus runs last so that its refresh also announces the newly opened statement.
		/// </summary>
		public void OfferStatement(RewardStatus result)
		{
			PendingStatement = result;
			statementOpen = true;
			ApplyStatus(result);
		}
		public void CloseStatement() { statementOpen = false; PendingStatement = null; RefreshPresentation(); }
		/// <summary>
		/// Clears Busy through its setter, which may refresh once already; the final refresh covers
		/// the changes that bypass setters.
		/// </summary>
		public void Reset()
		{
			Status = null;
			PendingStatement = null;
			overlayOpen = false;
			statementOpen = false;
			Busy = false;
			StatusMessage = "";
			Programs.Clear();
			RefreshPresentation();
		}
		/// <summary>
		/// The "0.##" format drops trailing zeros, so 10 becomes "$10" for "fixed_discount" and
		/// 12.5 becomes "12.5%" for "percent_off". A missing program, a non-positive value or any
		/// other type yields "Reward".
		/// </summary>
		public string ValueLabel()
		{
			var program = Status?.Program;
			if(program is null || program.RewardValue <= 0) return "Reward";
			var amount = program.RewardValue.ToString("0.##", CultureInfo.InvariantCulture);
			return program.RewardValueType switch { "fixed_discount" => "$" + amount, "percent_off" => amount + "%", _ => "Reward" };
		}
		private void RefreshPresentation()
		{
			OnPropertyChanged(nameof(OverlayVisibility)); OnPropertyChanged(nameof(StatementVisibility));
			OnPropertyChanged(nameof(BusyVisibility)); OnPropertyChanged(nameof(ProgramListVisibility)); OnPropertyChanged(nameof(EmptyVisibility));
			OnPropertyChanged(nameof(EnrollmentVisibility)); OnPropertyChanged(nameof(ApplyVisibility)); OnPropertyChanged(nameof(UnapplyVisibility)); OnPropertyChanged(nameof(ApplyButtonText)); OnPropertyChanged(nameof(ModalTitle)); OnPropertyChanged(nameof(ModalSubtitle));
			OnPropertyChanged(nameof(ProgressText)); OnPropertyChanged(nameof(ProgressPercent));
			OnPropertyChanged(nameof(StatementTitle)); OnPropertyChanged(nameof(StatementMessage));
		}
		private string statusMessage = "";
	}
	/// <summary>
	/// All lease counts, the current entry and the disposed flag change only under gate. Clients
	/// are disposed after the lock is released.
	/// </summary>
	internal sealed class RotatingHttpClientPool : IDisposable
	{
		private readonly object gate = new();
		private readonly Func<HttpClient> factory;
		private Entry current;
		private long nextGeneration = 1;
		private bool disposed;
		public static HttpClient CreateTerminalStatusClient()
		{
			// Connections time out after 3 seconds and whole requests after 25 seconds. Pooled
			// connections are replaced after five minutes and closed after 30 seconds idle, with
			// at most 4 per server.
			return new HttpClient(new SocketsHttpHandler
			{
				ConnectTimeout = TimeSpan.FromSeconds(3),
				PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
				PooledConnectionLifetime = TimeSpan.FromMinutes(5),
				MaxConnectionsPerServer = 4
			}, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(25) };
		}
		public RotatingHttpClientPool(Func<HttpClient> factory) { this.factory = factory ?? throw new ArgumentNullException(nameof(factory)); current = new Entry(factory(), nextGeneration); }
		/// <summary>
		/// Renting increments the lease count of the current entry, and the lease keeps that entry
		/// even if a later rotation replaces it. Renting after Dispose throws.
		/// </summary>
		public Lease Rent() { lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); current.ActiveLeases++; return new Lease(this, current); } }
		/// <summary>
		/// Only a failure reported against the current generation rotates. For example, if two
		/// leases from generation 1 both fail, the first Rotate(1) creates generation 2 and returns
		/// true, and the second returns false without creating another client.
		/// </summary>
		public bool Rotate(long failedGeneration)
		{
			HttpClient retired = null;
			lock (gate)
			{
				ObjectDisposedException.ThrowIf(disposed, this);
				if (current.Generation != failedGeneration) return false;
				HttpClient replacement = factory() ?? throw new InvalidOperationException("The HTTP client factory returned null.");
				Entry old = current;
				old.Retired = true;
				current = new Entry(replacement, ++nextGeneration);
				// If the old client still has leases it is only marked retired; Return disposes it
				// when the last lease comes back.
				if (old.ActiveLeases == 0) retired = old.Client;
			}
			retired?.Dispose();
			return true;
		}
		private void Return(Entry entry)
		{
			HttpClient retired = null;
			// Disposes the entry's client only when it is retired and this was its last
			// outstanding lease.
			lock (gate) { entry.ActiveLeases--; if (entry.Retired && entry.ActiveLeases == 0) retired = entry.Client; }
			retired?.Dispose();
		}
		public void Dispose()
		{
			HttpClient retired = null;
			lock (gate)
			{
				// A second Dispose does nothing. The current client is disposed now if it has no
				// leases, otherwise by the last Return.
				if (disposed) return;
				disposed = true;
				current.Retired = true;
				if (current.ActiveLeases == 0) retired = current.Client;
			}
			retired?.Dispose();
		}
		internal sealed class Entry(HttpClient client, long generation)
		{
			public HttpClient Client { get; } = client;
			public long Generation { get; } = generation;
			public int ActiveLeases { get; set; }
			public bool Retired { get; set; }
		}
		public sealed class Lease : IDisposable
		{
			private RotatingHttpClientPool owner; private readonly Entry entry;
			internal Lease(RotatingHttpClientPool owner, Entry entry) { this.owner = owner; this.entry = entry; }
			public HttpClient Client => entry.Client;
			public long Generation => entry.Generation;
			/// <summary>
			/// Exchange clears owner, so disposing a lease twice returns it to the pool only once.
			/// </summary>
			public void Dispose() => Interlocked.Exchange(ref owner, null)?.Return(entry);
		}
	}
	public static class SavedVehiclePlateRequirement
	{
		// Plate and plate state are intentionally decoupled: either alone is incomplete.
		public static bool NeedsCompletion(VehicleSummary? vehicle) =>
			vehicle is { Id: > 0 } && (string.IsNullOrWhiteSpace(vehicle.Plate) ||
			string.IsNullOrWhiteSpace(vehicle.PlateState));

		/// <summary>
		/// Confirmation is needed only for a saved vehicle with no plate when none of the supplied
		/// order plates has any text.
		/// </summary>
		public static bool NeedsPaymentConfirmation(
			VehicleSummary? vehicle,
			params string[] knownOrderPlates)
			=> vehicle is { Id: > 0 } &&
			string.IsNullOrWhiteSpace(vehicle.Plate) &&
			!knownOrderPlates.Any(plate => !string.IsNullOrWhiteSpace(plate));
	}
	public enum ScannedVinSavedMatchKind { Missing, Exact, Ambiguous }
	public sealed record ScannedVinSavedMatch(ScannedVinSavedMatchKind Kind, VehicleSummary? Vehicle);
	/// <summary>
	/// Resolves only the exact-VIN path. Similar vehicles are never auto-selected,
	/// and no confidence threshold is inferred.
	/// </summary>
	public static class ScannedVinVehicleWorkflowPolicy
	{
		public static ScannedVinSavedMatch ResolveSavedMatch(IEnumerable<VehicleSummary> vehicles, string vin)
		{
			string normalizedVin = (vin ?? "").Trim().ToUpperInvariant();
			// Case is ignored and trimming applies on both sides. Grouping by Id makes repeated
			// entries of one saved vehicle count once, so only distinct saved vehicles can make
			// the result Ambiguous.
			var matches = vehicles
				.Where(vehicle => vehicle.Id > 0 && string.Equals((vehicle.Vin ?? "").Trim(), normalizedVin, StringComparison.OrdinalIgnoreCase))
				.GroupBy(vehicle => vehicle.Id)
				.Select(group => group.First())
				.ToArray();
			return matches.Length switch
			{
				0 => new(ScannedVinSavedMatchKind.Missing, null),
				1 => new(ScannedVinSavedMatchKind.Exact, matches[0]),
				_ => new(ScannedVinSavedMatchKind.Ambiguous, null)
			};
		}

		public static ScannedVinSavedMatch ResolveDecodedMatch(IEnumerable<VehicleSummary> vehicles, string vin)
		{
			string normalizedVin = (vin ?? "").Trim().ToUpperInvariant();
			// Only unsaved vehicles with Id 0 or less are considered, and they are not
			// de-duplicated, so two decoded entries with the same VIN give Ambiguous.
			var matches = vehicles
				.Where(vehicle => vehicle.Id <= 0 && string.Equals((vehicle.Vin ?? "").Trim(), normalizedVin, StringComparison.OrdinalIgnoreCase))
				.ToArray();
			return matches.Length switch
			{
				0 => new(ScannedVinSavedMatchKind.Missing, null),
				1 => new(ScannedVinSavedMatchKind.Exact, matches[0]),
				_ => new(ScannedVinSavedMatchKind.Ambiguous, null)
			};
		}

		/// <summary>
		/// An owner counts only with a positive customer id, when the open order is not a walk-in,
		/// and when the trimmed name is neither "WALK-IN CUSTOMER" nor "WALK-IN", compared ignoring
		/// case.
		/// </summary>
		public static bool HasAuthoritativeOwner(VehicleSummary vehicle) =>
			vehicle.CustomerId > 0 && !vehicle.OpenOrderIsWalkIn &&
			!string.Equals(vehicle.CustomerName?.Trim(), "WALK-IN CUSTOMER", StringComparison.OrdinalIgnoreCase) &&
			!string.Equals(vehicle.CustomerName?.Trim(), "WALK-IN", StringComparison.OrdinalIgnoreCase);
	}
