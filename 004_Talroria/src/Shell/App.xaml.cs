using System.Windows;

namespace Talroria.Shell;

public partial class App : Application;
