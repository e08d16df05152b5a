// SimpleUninstallHelper - Anket formunu açan basit yardımcı
using System;
using System.Windows.Forms;

namespace SimpleUninstallHelper
{
    /// <summary>
    /// Entry point started by the uninstaller; its return value is the exit code, where 0 lets
    /// removal continue and 1 stops it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Windows Forms dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Debug: Gelen argümanları logla
                try
                {
                    // Overwritten on every run, so only the latest argument list is kept.
                    string debugPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "uninstall_debug.txt");
                    System.IO.File.WriteAllText(debugPath,
                        $"Args count: {args.Length}\n" +
                        $"Args: {string.Join(", ", args)}\n" +
                        $"Time: {DateTime.Now}\n");
                }
                catch { }

                // Arguments are positional: URL, computer name, user name. A missing one takes the
                // default, and extra ones are ignored.
                string apiUrl = args.Length > 0 ? args[0] : "https://download.cyrilio.com/lisans";
                string computerName = args.Length > 1 ? args[1] : "";
                string userName = args.Length > 2 ? args[2] : "";

                // Uninstall anket formunu göster
                using (var surveyForm = new UninstallSurveyForm(apiUrl, computerName, userName))
                {
                    // Blocks until the form closes; only DialogResult.OK counts as finished.
                    var result = surveyForm.ShowDialog();

                    // Exit code'u dosyaya kaydet (debug için)
                    try
                    {
                        string exitCodePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "uninstall_exit_code.txt");
                        string exitCodeContent = $"=== UNINSTALL SURVEY EXIT CODE ==={Environment.NewLine}" +
                            $"Zaman: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}{Environment.NewLine}" +
                            $"DialogResult: {result}{Environment.NewLine}" +
                            $"Exit Code: {(result == DialogResult.OK ? 0 : 1)}{Environment.NewLine}" +
                            $"Açıklama: {(result == DialogResult.OK ? "Anket tamamlandı - KALDIRMA DEVAM EDECEK" : "Anket iptal edildi - KALDIRMA IPTAL EDILECEK")}{Environment.NewLine}" +
                            $"======================================{Environment.NewLine}{Environment.NewLine}";

                        // Appends rather than overwrites, so repeated uninstall attempts build up
                        // a history.
                        System.IO.File.AppendAllText(exitCodePath, exitCodeContent);
                    }
                    catch { }

                    // Ek olarak konsol çıktısı da ver
                    int exitCode = (result == DialogResult.OK) ? 0 : 1;
                    Console.WriteLine($"UNINSTALL SURVEY RESULT: {result}");
                    Console.WriteLine($"EXIT CODE: {exitCode}");
                    Console.WriteLine($"ACTION: {(exitCode == 0 ? "PROCEED WITH UNINSTALL" : "CANCEL UNINSTALL")}");

                    // Any result other than OK, including closing the window, returns 1 and
                    // cancels removal.
                    return exitCode;
                }
            }
            catch (Exception ex)
            {
                // Hata durumunda da debug bilgisi
                try
                {
                    // Any unhandled failure also returns 1, so an error in the helper stops
                    // removal.
                    string debugPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "uninstall_error.txt");
                    System.IO.File.WriteAllText(debugPath,
                        $"Error: {ex.Message}\n" +
                        $"Stack: {ex.StackTrace}\n" +
                        $"Time: {DateTime.Now}\n");
                }
                catch { }

                MessageBox.Show($"Hata oluştu: {ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
