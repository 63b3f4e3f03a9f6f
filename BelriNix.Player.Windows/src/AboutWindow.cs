/*
 * Builds a fixed about dialog entirely in code. The constructor gathers the assembly version, the
 * executable's last write time and environment details, then stacks a heading, one branded card
 * and a block of those facts inside a scrolling panel. Card wraps a title, subtitle and image in a
 * rounded, bordered box, and Asset loads a picture from the Assets/branding folder beside the app.
 * Brushes are read from application resources, so those keys should be loaded before the window is
 * created.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;

namespace BelriNix.Player.Windows;

public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        // Falls back from the entry assembly to this assembly, and to a placeholder text when no
        // version is set.
        var version = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version?.ToString() ?? "indisponível";
        var exePath = Path.Combine(AppContext.BaseDirectory, "NORROVIO.Player.exe");
        // The build stamp is the file's modification time rather than a compile time, and shows
        // the placeholder if the executable is absent.
        var build = File.Exists(exePath) ? File.GetLastWriteTime(exePath).ToString("dd/MM/yyyy HH:mm") : "indisponível";
        Title = "Sobre o NORROVIO PLAYER";
        Width = 760;
        Height = 620;
        MinWidth = 680;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Application.Current must exist here, since every brush lookup goes through its resource
        // dictionary.
        Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["CanvasBrush"];
        var panel = new StackPanel { Margin=new Thickness(34) };
        panel.Children.Add(new TextBlock{Text="Sobre o NORROVIO PLAYER",FontSize=30,FontWeight=FontWeights.SemiBold,Foreground=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["NavyBrush"]});
        panel.Children.Add(new TextBlock{Text="Central audiovisual e controle de exibições",Margin=new Thickness(0,4,0,24),Foreground=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"]});
        var grid=new Grid();
        grid.Children.Add(Card("NORROVIO PLAYER","Produto oficial da família NORROVIO AI",Asset("norrovio-player-logo.png",560)));
        panel.Children.Add(grid);
        panel.Children.Add(new TextBlock{Text="Produto oficial NORROVIO-AI",FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new Thickness(4,24,4,8)});
        // The environment line shows the production label when DOTNET_ENVIRONMENT is unset, and
        // the year comes from the local clock when the window is built.
        panel.Children.Add(new TextBlock{Text=$"Versão {version}\nBuild: {build}\nAmbiente: {Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Produção"}\nInstalação: {Environment.MachineName}\nSuporte: NORROVIO-AI\n© {DateTime.Now.Year} NORROVIO-AI",LineHeight=24,Margin=new Thickness(4)});
        Content = new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
    }

    private static Border Card(string title,string subtitle,Image image)
    {
        var panel=new StackPanel();
        panel.Children.Add(new TextBlock{Text=title,FontSize=18,FontWeight=FontWeights.SemiBold});
        panel.Children.Add(new TextBlock{Text=subtitle,Foreground=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedBrush"],Margin=new Thickness(0,2,0,12)});
        panel.Children.Add(image);
        return new Border{Background=System.Windows.Media.Brushes.White,CornerRadius=new CornerRadius(14),Padding=new Thickness(20),Margin=new Thickness(4),BorderBrush=(System.Windows.Media.Brush)System.Windows.Application.Current.Resources["BorderBrush"],BorderThickness=new Thickness(1),Child=panel};
    }

    private static Image Asset(string file,double width) {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "branding", file);
        // A missing file yields an image with no source, which still reserves its width and
        // 150-pixel height in the card.
        return new Image { Source = File.Exists(path) ? new BitmapImage(new Uri(path)) : null, Width = width, Height = 150, Stretch = System.Windows.Media.Stretch.Uniform };
    }
}
