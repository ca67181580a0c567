using System.ComponentModel;
using System.Windows;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
}
