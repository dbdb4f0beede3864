using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CaptureStudio.App.Views.Media;

public class JobList : UserControl
{
    public JobList()
    {
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.23.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
