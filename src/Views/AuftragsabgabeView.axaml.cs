/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace IxveVio.Views;

public partial class AuftragsabgabeView : UserControl
{
    public AuftragsabgabeView()
    {
        // Builds the controls declared in the paired axaml file.
        InitializeComponent();
    }
}
