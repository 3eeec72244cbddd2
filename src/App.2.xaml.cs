using System.Windows;

namespace RadSend;

public partial class App : Application;
