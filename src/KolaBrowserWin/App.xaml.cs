using System.Windows;

namespace KolaBrowserWin;

public partial class App : Application
{
}
