using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SimpleUninstallHelper.Tests
{
    public class UninstallSurveyFormTests
    {
        /// <summary>
        /// Shows the form as Program does and, once it is on screen, lets the user act on it.
        /// </summary>
        private static DialogResult ShowAndAct(Action<UninstallSurveyForm> act) => SurveyServer.OnUiThread(() =>
        {
            using var form = new UninstallSurveyForm("http://127.0.0.1/", "PC1", "ali");
            form.Shown += (s, e) => act(form);
            return form.ShowDialog();
        });

        [Fact]
        public void SubmitSendsTheAnswersAndEndsWithOk()
        {
            using var server = new SurveyServer();

            var result = ShowAndAct(form =>
            {
                form.Controls.OfType<ComboBox>().Single().SelectedIndex = 2;
                var boxes = form.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = "sürekli çöküyor";
                boxes[1].Text = "kararlı sürüm";
                ((Button)form.AcceptButton).PerformClick();
            });

            Assert.Equal(DialogResult.OK, result);
            var post = Assert.Single(server.Posts);
            Assert.Equal("Program hata veriyor", post.GetProperty("reason").GetString());
            Assert.Equal(3, post.GetProperty("reason_code").GetInt32());
            Assert.Equal("sürekli çöküyor", post.GetProperty("description").GetString());
            Assert.Equal("kararlı sürüm", post.GetProperty("second_answer").GetString());
            Assert.Equal("PC1", post.GetProperty("computer_name").GetString());
        }

        [Fact]
        public void CancelEndsWithCancelAndPostsNothing()
        {
            using var server = new SurveyServer();

            var result = ShowAndAct(form => ((Button)form.CancelButton).PerformClick());

            Assert.Equal(DialogResult.Cancel, result);
            Assert.Empty(server.Posts);
        }
    }
}
