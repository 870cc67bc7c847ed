using System.Windows;

namespace NewRepairTool
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
