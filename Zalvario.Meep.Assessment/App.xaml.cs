using System.Windows;

namespace Zalvario.Meep.Assessment
{
    public partial class App : Application
    {
    }
}
