using System.Windows;

namespace CSSSpriteMaker
{
    public partial class App : Application
    {
    }
}
