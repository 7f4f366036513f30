/*
 * Lets the user choose a configuration profile from the subdirectories of the Config folder under
 * the application base directory, with an empty entry for defaults. On each selection it blanks
 * the app settings keys gathered by earlier loads, calls ConfigManager.LoadConfigurations for the
 * chosen profile, and lists every app setting whose value is not empty. The encrypt and decrypt
 * buttons pass the appSettings section and the selected profile to ConfigManager.
 */
using System;
using System.Windows;
using System.Configuration;
using System.IO;
using AppBlock.Config;
using System.Collections.Generic;
using System.Windows.Controls;

namespace AppBlock.Config.Demo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
    		private const string Section = "appSettings";
	        /// <summary>
	        /// Collects every key returned by any earlier load; only the keys are read, by the
	        /// blanking loop on selection change.
	        /// </summary>
	        private readonly Dictionary<string, string> oldValues = new Dictionary<string, string>();
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            // To manage the change when you change the environment of configuration
            CbConfigs.SelectionChanged += new SelectionChangedEventHandler(cbConfigs_SelectionChanged);
        }
        private void cbConfigs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Blanks earlier keys first; the print loop below skips empty values, so a blanked key
            // appears only if it gets a value again.
            foreach (var setting in oldValues)
              ConfigurationManager.AppSettings[setting.Key] = "";
            // Clean textBox log
            TxLog.Text = "";
            // Reload config data
            foreach (var setting in ConfigManager.LoadConfigurations(1, CbConfigs.SelectedValue.ToString()))
            {
              if (!oldValues.ContainsKey(setting.Key))
                  oldValues.Add(setting.Key, setting.Value);
              else
                  oldValues[setting.Key] = "";
            }
            // The empty item added on load stands for "no environment".
            if (CbConfigs.SelectedValue.ToString() == "")
                 PrintInfo(TxLog, "without environment specified. Default values \u200B\u200Bwere shown.");
            else        
                 PrintInfo(TxLog, String.Format("Entorno '{0}':", CbConfigs.SelectedValue));
            PrintInfo(TxLog, Environment.NewLine);
            foreach (var key in ConfigurationManager.AppSettings.AllKeys)
            {
                if (ConfigurationManager.AppSettings[key] != "")
                {
                    // The key is left-aligned and padded to 39 characters before the tab, so
                    // values line up.
                    PrintInfo(TxLog, String.Format("{0,-39}\t= {1}", key, ConfigurationManager.AppSettings[key]));
                }
            }
        }
        private void PrintInfo(TextBox txt, String message)
        {
            txt.Text += message + System.Environment.NewLine;
        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            //Add null config => default values
            CbConfigs.Items.Add("");
            //Add  all subdirectories with configs
            foreach (var dir in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory + "\\Config"))
            {
                  // Keeps the text after the last backslash, so "...\Config\C1" becomes "C1".
                  var directorio = dir.Substring(dir.LastIndexOf("\\") + 1);
                        CbConfigs.Items.Add(directorio);
            }
        }
        private void btEncrypt_Click(object sender, RoutedEventArgs e)
        {
            // The empty default item is not null, so it passes this check.
            if (CbConfigs.SelectedValue == null)
            {
                MessageBox.Show("Select config profile!");
                return;
            }
            ConfigManager.EncryptSectionFiles(Section, 1, CbConfigs.SelectedValue.ToString());
            MessageBox.Show("ApSettings encrypted!");
        }

        private void btDecrypt_Click(object sender, RoutedEventArgs e)
        {
            if (CbConfigs.SelectedValue == null)
            {
                MessageBox.Show("Select config profile!");
                return;
            }
            ConfigManager.DecryptSectionFiles(Section, 1, CbConfigs.SelectedValue.ToString());
            MessageBox.Show("ApSettings decrypted!");
        }

    }
}
