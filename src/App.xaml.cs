using System.Windows;

namespace QualaVel;

public partial class App : Application
{
}
