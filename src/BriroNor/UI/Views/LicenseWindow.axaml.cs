using Avalonia.Controls;
using Avalonia.Interactivity;
using BriroNor.UI.ViewModels;

namespace BriroNor.UI.Views;

/// <summary>Tells what the free demo allows and how many free saves are left.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow(LicensingViewModel licensing)
    {
        InitializeComponent();
        DataContext = licensing;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
