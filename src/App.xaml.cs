using System.Windows;

namespace RenraLio;

public partial class App : Application
{
}
