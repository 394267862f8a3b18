/*
 * Velopack handles its install and update hooks before the WPF application starts.
 */
using Velopack;

namespace PhotoManage;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
