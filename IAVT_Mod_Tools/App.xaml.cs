/*
 * Defines the WPF application class, whose empty constructor adds no startup logic beyond the base
 * Application.
 */
namespace IAVT_Mod_Tools
{
    using System.Windows;

    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
