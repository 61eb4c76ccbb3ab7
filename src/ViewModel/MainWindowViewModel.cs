namespace SenSor_App.ViewModel
{
    /// <summary>
    /// 主窗口的 DataContext
    /// </summary>
    public class MainWindowViewModel
    {
    }
}
