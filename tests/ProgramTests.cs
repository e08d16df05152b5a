using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SimpleUninstallHelper.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starts the program's entry point and clicks the given button once its form is open.
        /// </summary>
        private static int RunAndClick(Func<Form, IButtonControl> button) => SurveyServer.OnUiThread(() =>
        {
            EventHandler click = null;
            click = (s, e) =>
            {
                var form = Application.OpenForms.OfType<UninstallSurveyForm>().FirstOrDefault();
                if (form == null) return;
                Application.Idle -= click;
                button(form).PerformClick();
            };
            Application.Idle += click;
            return (int)typeof(UninstallSurveyForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "http://127.0.0.1/", "PC1", "ali" } });
        });

        [Fact]
        public void ExitCodeIsZeroAfterSubmitAndOneAfterCancel()
        {
            using var server = new SurveyServer();

            Assert.Equal(0, RunAndClick(form => form.AcceptButton));
            Assert.Single(server.Posts);
            Assert.Equal(1, RunAndClick(form => form.CancelButton));
        }
    }
}
