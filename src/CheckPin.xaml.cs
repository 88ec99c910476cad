using System.Windows;

namespace IDPrimeClient
{
  /// <summary>
  /// Interaction logic for CheckPin.xaml
  /// </summary>
  public partial class CheckPin : Window
  {
  }
}
