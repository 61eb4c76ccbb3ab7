using System.Configuration;
using System.Windows;

namespace SenSor_App
{
    /// <summary>
    /// 设置：采样方式、定时采样的时间、管道长度
    /// </summary>
    public partial class peizhi : Window
    {
        public peizhi()
        {
            InitializeComponent();
            radio_now.IsChecked = ConfigurationManager.AppSettings["Cap_choose"] == "0";
            radio_time.IsChecked = ConfigurationManager.AppSettings["Cap_choose"] == "1";
            text_hours.Text = ConfigurationManager.AppSettings["hours"];
            text_minutes.Text = ConfigurationManager.AppSettings["minutes"];
            text_length.Text = ConfigurationManager.AppSettings["gc_length"];
        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            byte hour, minute;
            int length;
            if (!byte.TryParse(text_hours.Text, out hour) || hour > 23
                || !byte.TryParse(text_minutes.Text, out minute) || minute > 59
                || !int.TryParse(text_length.Text, out length))
            {
                MessageBox.Show("小时应为0-23，分钟应为0-59，管道长度应为整数，设置未保存");
                return;
            }

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["Cap_choose"].Value = radio_time.IsChecked == true ? "1" : "0";
            config.AppSettings.Settings["hours"].Value = hour.ToString();
            config.AppSettings.Settings["minutes"].Value = minute.ToString();
            config.AppSettings.Settings["gc_length"].Value = length.ToString();
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            Close();
        }
    }
}
