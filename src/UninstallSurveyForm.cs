// SimpleUninstallHelper - Kaldırma anketi penceresi
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SimpleUninstallHelper
{
    /// <summary>
    /// Uninstall anket formu - WINFORMS VERSION. It ends with DialogResult.OK once the answers
    /// are sent or saved offline, and with DialogResult.Cancel when cancelled or closed.
    /// </summary>
    public class UninstallSurveyForm : Form
    {
        /// <summary>
        /// In this order, GetReasonCode maps the texts to codes 1 to 8.
        /// </summary>
        private static readonly string[] Reasons =
        {
            "Program kullanışlı değil",
            "Program yavaş çalışıyor",
            "Program hata veriyor",
            "Başka program kullanacağım",
            "Lisans ücreti yüksek",
            "Teknik destek yetersiz",
            "Sektörüme uygun değil",
            "Diğer"
        };

        private readonly string _computerName;
        private readonly string _userName;

        private readonly ComboBox _reasonComboBox;
        private readonly TextBox _descriptionTextBox;
        private readonly TextBox _secondAnswerTextBox;
        private readonly Button _submitButton;
        private readonly Button _cancelButton;

        // apiUrl is not used: the API posts to its own endpoint.
        public UninstallSurveyForm(string apiUrl, string computerName, string userName)
        {
            _computerName = computerName;
            _userName = userName;

            Text = "Kaldırma Anketi";
            ClientSize = new Size(460, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            _reasonComboBox = new ComboBox { Location = new Point(12, 34), Width = 436, DropDownStyle = ComboBoxStyle.DropDownList };
            _reasonComboBox.Items.AddRange(Reasons);
            _descriptionTextBox = new TextBox { Location = new Point(12, 92), Size = new Size(436, 90), Multiline = true, ScrollBars = ScrollBars.Vertical };
            _secondAnswerTextBox = new TextBox { Location = new Point(12, 216), Size = new Size(436, 60), Multiline = true, ScrollBars = ScrollBars.Vertical };

            // İptal ve pencereyi kapatma hiçbir şey göndermeden Cancel ile biter
            _submitButton = new Button { Text = "Gönder", Location = new Point(292, 292), Width = 75 };
            _cancelButton = new Button { Text = "İptal", Location = new Point(373, 292), Width = 75, DialogResult = DialogResult.Cancel };
            _submitButton.Click += SubmitButton_Click;

            Controls.Add(new Label { Text = "Programı neden kaldırıyorsunuz?", Location = new Point(12, 12), AutoSize = true });
            Controls.Add(_reasonComboBox);
            Controls.Add(new Label { Text = "Açıklama:", Location = new Point(12, 70), AutoSize = true });
            Controls.Add(_descriptionTextBox);
            Controls.Add(new Label { Text = "Programı tekrar kullanmanız için ne değişmeli?", Location = new Point(12, 194), AutoSize = true });
            Controls.Add(_secondAnswerTextBox);
            Controls.Add(_submitButton);
            Controls.Add(_cancelButton);
            AcceptButton = _submitButton;
            CancelButton = _cancelButton;
        }

        /// <summary>
        /// Anketi gönder. A failed post has already been saved offline by the API, so the
        /// dialog ends with OK either way and a machine with no network can still uninstall.
        /// </summary>
        private async void SubmitButton_Click(object sender, EventArgs e)
        {
            _submitButton.Enabled = false;
            _cancelButton.Enabled = false;

            // Seçim yoksa boş neden gider; GetReasonCode onu 8 (Diğer) yapar
            string reason = _reasonComboBox.SelectedItem?.ToString() ?? "";
            bool sent = await UninstallSurveyAPI.SubmitSurveyAsync(reason, _descriptionTextBox.Text,
                _secondAnswerTextBox.Text, _computerName, _userName);

            if (!sent)
            {
                MessageBox.Show("Anket cevaplarınız sunucuya gönderilemedi; bu bilgisayarda saklandı.\n" +
                    $"Ayrıntılar: {UninstallSurveyAPI.GetLogFilePath()}",
                    "Anket", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            DialogResult = DialogResult.OK;
        }
    }
}
