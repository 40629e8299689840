/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace IxveVio.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        this.InitializeComponent();
    }
}
