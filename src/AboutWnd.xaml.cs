/*
 * About window whose buttons and hyperlink pass a URL or path to the shell through Process.Start,
 * opening the help, company site and contacts held on App, or closing the window.
 */
using System;
using System.Windows;
using System.Windows.Navigation;

namespace LEDController
{
    public partial class AboutWnd : Window
    {
        public AboutWnd() { InitializeComponent(); }

        private void Button_Click(object sender, RoutedEventArgs e)   // Кнопка "Закрыть"
        { this.Close(); }

        /// <summary>
        /// Opens the link's absolute URI with its default handler; e.Handled is left unset.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        { System.Diagnostics.Process.Start(e.Uri.AbsoluteUri); }

        private void Button_Click_1(object sender, RoutedEventArgs e)   // Кнопка "Инструкция"
        {
            // The bare catch takes any exception that Process.Start throws here.
            try { System.Diagnostics.Process.Start(App.HelpFileUrl); }
            catch { MessageBox.Show(this, "Инструкция не найдена", App.Name, MessageBoxButton.OK, MessageBoxImage.Exclamation); }   // Если файл не загрузился, выводится сообщение об ошибке
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)   // Кнопка "Наш Сайт"
        { System.Diagnostics.Process.Start(App.CompanyWebsite); }

        private void Button_Click_2(object sender, RoutedEventArgs e)   // Кнопка "Контакты"
        { System.Diagnostics.Process.Start(App.CompanyContacts); }
    }
}
