/*
 * Defines the WPF application class, whose constructor adds no behavior of its own.
 */
using System.Windows;

namespace GitHammer
{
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
