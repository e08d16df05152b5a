using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SimpleUninstallHelper.Tests
{
    public class UninstallSurveyAPITests
    {
        private static readonly string OfflinePath = Path.Combine(Path.GetTempPath(), "uninstall_survey_offline.json");

        private static string[] OfflineLines() => File.Exists(OfflinePath) ? File.ReadAllLines(OfflinePath) : new string[0];

        [Fact]
        public async Task SubmissionReachesTheServer()
        {
            using var server = new SurveyServer();

            Assert.True(await UninstallSurveyAPI.SubmitSurveyAsync("Program yavaş çalışıyor", "açılış uzun", "hız", "PC1", "ali"));

            var post = Assert.Single(server.Posts);
            Assert.Equal("Program yavaş çalışıyor", post.GetProperty("reason").GetString());
            Assert.Equal("açılış uzun", post.GetProperty("description").GetString());
            Assert.Equal("hız", post.GetProperty("second_answer").GetString());
            Assert.Equal("PC1", post.GetProperty("computer_name").GetString());
            Assert.Equal("ali", post.GetProperty("user_name").GetString());
            Assert.Equal(2, post.GetProperty("reason_code").GetInt32());
            Assert.Equal(3, post.GetProperty("user_action").GetInt32());
            Assert.False(post.GetProperty("admin_rights").GetBoolean());
            Assert.Matches(new Regex("^[0-9a-f]{64}$"), post.GetProperty("hardware_id").GetString());
        }

        [Fact]
        public async Task ReasonCodesFollowTheFormsReasonsAndTheFirstMatchWins()
        {
            var reasons = SurveyServer.OnUiThread(() =>
            {
                using var form = new UninstallSurveyForm("", "", "");
                return form.Controls.OfType<ComboBox>().Single().Items.Cast<string>().ToList();
            });
            reasons.AddRange(new[] { "", "lisans hatası" });
            using var server = new SurveyServer();

            foreach (var reason in reasons)
                await UninstallSurveyAPI.SubmitSurveyAsync(reason, "", "", "PC1", "ali");

            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 8, 3 },
                server.Posts.Select(p => p.GetProperty("reason_code").GetInt32()));
        }

        [Fact]
        public async Task ServerErrorSavesTheFullPayloadOffline()
        {
            using var server = new SurveyServer(500);
            int before = OfflineLines().Length;

            Assert.False(await UninstallSurveyAPI.SubmitSurveyAsync("Diğer", "", "", "PC1", "ali"));

            var lines = OfflineLines();
            Assert.Equal(before + 1, lines.Length);
            var saved = JsonDocument.Parse(lines.Last()).RootElement;
            Assert.Equal(64, saved.GetProperty("hardware_id").GetString().Length);
            Assert.Equal(8, saved.GetProperty("reason_code").GetInt32());
        }

        [Fact]
        public async Task UnreachableServerSavesTheErrorOffline()
        {
            System.Environment.SetEnvironmentVariable("UNINSTALL_SURVEY_API_URL", $"http://127.0.0.1:{SurveyServer.FreePort()}/survey.php");
            int before = OfflineLines().Length;

            try
            {
                Assert.False(await UninstallSurveyAPI.SubmitSurveyAsync("Diğer", "", "", "PC1", "ali"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("UNINSTALL_SURVEY_API_URL", null);
            }

            var lines = OfflineLines();
            Assert.Equal(before + 1, lines.Length);
            var saved = JsonDocument.Parse(lines.Last()).RootElement;
            Assert.Equal("ali", saved.GetProperty("user_name").GetString());
            Assert.True(saved.TryGetProperty("error_type", out _));
            Assert.True(saved.TryGetProperty("error_message", out _));
            Assert.False(saved.TryGetProperty("hardware_id", out _));
        }
    }
}
