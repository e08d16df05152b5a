using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Management;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace SimpleUninstallHelper
{
    /// <summary>
    /// Uninstall anket API servisi - WINFORMS VERSION
    /// </summary>
    public static class UninstallSurveyAPI
    {
        /// <summary>
        /// One shared client for the process life, so sockets are reused across calls.
        /// </summary>
        private static readonly HttpClient _httpClient;
        
        static UninstallSurveyAPI()
        {
            _httpClient = new HttpClient();
            // Caps each post at 30 seconds; going past it surfaces as TaskCanceledException, which
            // the timeout handler below catches.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Uninstall anketini API'ye gönder
        /// </summary>
        public static async Task<bool> SubmitSurveyAsync(string reason, string description, string secondAnswer, 
            string computerName, string userName)
        {
            // The server address passed in on the command line is not used here; this fixed
            // endpoint receives the post unless UNINSTALL_SURVEY_API_URL names another.
            string apiUrl = Environment.GetEnvironmentVariable("UNINSTALL_SURVEY_API_URL") ?? "https://download.cyrilio.com/panel/uninstall-survey-api-ultra-simple.php";
            
            try
            {
                await LogDebugAsync($"=== ANKET GÖNDERİMİ BAŞLADI ===");
                await LogDebugAsync($"[SURVEY] Zaman: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                await LogDebugAsync($"[SURVEY] Kullanıcı: {userName}@{computerName}");
                await LogDebugAsync($"[SURVEY] Neden: {reason}");
                await LogDebugAsync($"[SURVEY] API URL: {apiUrl}");
                
                // Ağ bağlantısını test et
                await LogDebugAsync($"[SURVEY] Ağ bağlantısı test ediliyor...");
                // The result is only logged and never gates the post below, so a failed probe
                // still goes on to send.
                bool networkTest = await TestNetworkConnectivityAsync(apiUrl);
                await LogDebugAsync($"[SURVEY] Ağ durumu: {(networkTest ? "BAŞARILI" : "BAŞARISIZ")}");
                
                // Hardware ID oluştur
                string hardwareId = GenerateHardwareId();
                await LogDebugAsync($"[SURVEY] Hardware ID oluşturuldu: {hardwareId}");
                
                // Hardware ID başarısızsa fallback
                if (string.IsNullOrEmpty(hardwareId))
                {
                    // Used only when the hash is empty. With the same user, machine and day, it
                    // gives the same value, for example "PC1_ali_20240101".
                    hardwareId = $"{computerName}_{userName}_{DateTime.Now:yyyyMMdd}";
                    await LogDebugAsync($"[SURVEY] Fallback Hardware ID kullanıldı: {hardwareId}");
                }

                // API'ye gönderilecek veri
                var surveyData = new
                {
                    hardware_id = hardwareId,
                    reason = reason,
                    description = description,
                    second_answer = secondAnswer,
                    computer_name = computerName,
                    user_name = userName,
                    reason_code = GetReasonCode(reason),
                    user_action = 3,
                    admin_rights = false,
                    survey_timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                // Indented output is for readability in the log; the server receives the same
                // pretty-printed text.
                string json = JsonSerializer.Serialize(surveyData, new JsonSerializerOptions { 
                    WriteIndented = true 
                });

                await LogDebugAsync($"[SURVEY] JSON Payload:\n{json}");

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                await LogDebugAsync($"[SURVEY] HTTP Request Details:");
                await LogDebugAsync($"[SURVEY] - Method: POST");
                await LogDebugAsync($"[SURVEY] - URL: {apiUrl}");
                await LogDebugAsync($"[SURVEY] - Content-Type: application/json");
                // This is a character count. For non-ASCII text, such as Turkish letters, the
                // UTF-8 byte length sent is larger.
                await LogDebugAsync($"[SURVEY] - Content-Length: {json.Length}");
                
                await LogDebugAsync($"[SURVEY] - Timeout: {_httpClient.Timeout.TotalSeconds} saniye");
                
                await LogDebugAsync($"[SURVEY] API çağrısı yapılıyor...");
                var startTime = DateTime.Now;
                
                var response = await _httpClient.PostAsync(apiUrl, content);
                var endTime = DateTime.Now;
                var duration = endTime - startTime;
                
                await LogDebugAsync($"[SURVEY] API yanıtı alındı - Süre: {duration.TotalMilliseconds}ms");
                await LogDebugAsync($"[SURVEY] Response Status: {(int)response.StatusCode} {response.StatusCode}");
                await LogDebugAsync($"[SURVEY] Response Headers: {response.Headers}");

                var responseContent = await response.Content.ReadAsStringAsync();
                await LogDebugAsync($"[SURVEY] Response Content: {responseContent}");

                // A non-2xx reply does not throw, so it is handled here rather than in the catch
                // blocks. It saves the full payload including the hardware ID, while the catch
                // paths save a shorter record without it.
                if (response.IsSuccessStatusCode)
                {
                    await LogDebugAsync($"[SURVEY] ✅ API BAŞARILI - Anket sunucuya gönderildi!");
                    await LogDebugAsync($"=== ANKET GÖNDERİMİ TAMAMLANDI ===");
                    return true;
                }
                else
                {
                    await LogDebugAsync($"[SURVEY] ❌ API BAŞARISIZ - HTTP {(int)response.StatusCode}");
                    var error = new Exception($"HTTP {response.StatusCode}: {responseContent}");
                    await LogDetailedErrorAsync("API_HTTP_ERROR", error, $"URL: {apiUrl}, Duration: {duration.TotalMilliseconds}ms");
                    await SaveOfflineAsync(surveyData);
                    await LogDebugAsync($"[SURVEY] Anket offline olarak kaydedildi");
                    return false;
                }
            }
            catch (HttpRequestException httpEx)
            {
                await LogDetailedErrorAsync("HTTP_REQUEST_ERROR", httpEx, $"API URL: {apiUrl}");
                await LogDebugAsync($"[SURVEY] ❌ HTTP İSTEK HATASI: {httpEx.Message}");
                await SaveOfflineDataWithError(reason, description, secondAnswer, computerName, userName, httpEx);
                return false;
            }
            catch (TaskCanceledException timeoutEx)
            {
                // HttpClient reports its own timeout as TaskCanceledException, and this must be
                // caught before the general Exception handler.
                await LogDetailedErrorAsync("TIMEOUT_ERROR", timeoutEx, $"API URL: {apiUrl}, Timeout: {_httpClient.Timeout.TotalSeconds}s");
                await LogDebugAsync($"[SURVEY] ❌ ZAMAN AŞIMI HATASI: İstek {_httpClient.Timeout.TotalSeconds} saniyede tamamlanamadı");
                await SaveOfflineDataWithError(reason, description, secondAnswer, computerName, userName, timeoutEx);
                return false;
            }
            catch (Exception ex)
            {
                await LogDetailedErrorAsync("GENERAL_ERROR", ex, $"API URL: {apiUrl}");
                await LogDebugAsync($"[SURVEY] ❌ GENEL HATA: {ex.GetType().Name} - {ex.Message}");
                await SaveOfflineDataWithError(reason, description, secondAnswer, computerName, userName, ex);
                return false;
            }
        }
        
        /// <summary>
        /// Hata bilgisi ile offline veri kaydet
        /// </summary>
        private static async Task SaveOfflineDataWithError(string reason, string description, string secondAnswer,
            string computerName, string userName, Exception ex)
        {
            // The record keeps the error details but has no hardware_id or reason_code, so it
            // cannot be resent unchanged as the same payload shape.
            await SaveOfflineAsync(new
            {
                reason,
                description,
                second_answer = secondAnswer,
                computer_name = computerName,
                user_name = userName,
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                error_type = ex.GetType().Name,
                error_message = ex.Message,
                debug_timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
            });
            
            await LogDebugAsync($"[SURVEY] Hata bilgisiyle offline kayıt yapıldı");
        }

        /// <summary>
        /// Offline olarak kaydet
        /// </summary>
        private static async Task SaveOfflineAsync(object data)
        {
            try
            {
                // All offline records go to one file as JSON lines, one object per line, so
                // readers must split on newlines.
                string offlinePath = Path.Combine(Path.GetTempPath(), "uninstall_survey_offline.json");
                string json = JsonSerializer.Serialize(data);
                await File.AppendAllTextAsync(offlinePath, json + Environment.NewLine);
            }
            catch
            {
                // Offline kaydetme hatalarını sessizce geç
            }
        }

        #region Helper Methods

        /// <summary>
        /// Combines board serial, CPU ID and MAC into one SHA-256 hex string that stays stable per
        /// machine. A missing part becomes a fixed placeholder, so the result is never empty on
        /// this path.
        /// </summary>
        private static string GenerateHardwareId()
        {
            try
            {
                string mbSerial = GetWmiIdentifier("Win32_BaseBoard", "SerialNumber");
                string cpuId = GetWmiIdentifier("Win32_Processor", "ProcessorId");
                string macId = GetPrimaryMacAddress();

                // Fallback: herhangi biri boşsa default kullan
                var mb = !string.IsNullOrWhiteSpace(mbSerial) && !mbSerial.ToLower().Contains("default") ? mbSerial : "unknown_mb";
                // A board serial containing "default" is treated as missing, since such values are
                // not unique to a machine.
                var cpu = !string.IsNullOrWhiteSpace(cpuId) ? cpuId : "unknown_cpu";
                var mac = !string.IsNullOrWhiteSpace(macId) ? macId : "unknown_mac";

                string rawId = $"MB:{mb}|CPU:{cpu}|MAC:{mac}";
                return ComputeSha256Hash(rawId);
            }
            catch (Exception ex)
            {
                // Fire and forget logging
                _ = LogDebugAsync($"[HWID] Hardware ID generation error: {ex.Message}");
                // A random GUID gives a different ID on every run, so results from this path
                // cannot be matched across submissions.
                return ComputeSha256Hash(Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Returns the first non-blank value from any instance of the class, trimmed, or an empty
        /// string when there is none or the query fails.
        /// </summary>
        private static string GetWmiIdentifier(string wmiClass, string wmiProperty)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {wmiProperty} FROM {wmiClass}");
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    var value = item[wmiProperty]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // Fire and forget logging
                _ = LogDebugAsync($"[HWID] WMI query failed ({wmiClass}.{wmiProperty}): {ex.Message}");
            }
            return string.Empty;
        }

        /// <summary>
        /// Matching is by substring in order, so the first match wins. For example, "lisans hatası"
        /// contains "hata" and yields 3 before the licence check is reached. Null, empty or
        /// unmatched input gives 8.
        /// </summary>
        private static int GetReasonCode(string reason)
        {
            if (string.IsNullOrEmpty(reason))
                return 8;
            
            reason = reason.ToLower();
            
            if (reason.Contains("kullanışlı değil")) return 1;
            if (reason.Contains("yavaş")) return 2;
            if (reason.Contains("hata")) return 3;
            if (reason.Contains("başka program")) return 4;
            if (reason.Contains("lisans") || reason.Contains("ücret")) return 5;
            if (reason.Contains("destek")) return 6;
            if (reason.Contains("sektör") || reason.Contains("uygun değil")) return 7;
            return 8; // Diğer
        }

        /// <summary>
        /// Picks the fastest interface that is up and not loopback, tunnel or virtual. It returns
        /// an empty string when none qualifies.
        /// </summary>
        private static string GetPrimaryMacAddress()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                  nic.OperationalStatus == OperationalStatus.Up &&
                                  !nic.Description.ToLower().Contains("virtual") &&
                                  !nic.Description.ToLower().Contains("pseudo"))
                    .OrderByDescending(nic => nic.Speed)
                    .FirstOrDefault();

                if (nic != null)
                {
                    return nic.GetPhysicalAddress().ToString();
                }
            }
            catch (Exception ex)
            {
                // Fire and forget logging
                _ = LogDebugAsync($"[HWID] MAC address error: {ex.Message}");
            }
            return string.Empty;
        }

        private static string ComputeSha256Hash(string input)
        {
            using var sha256 = SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
            // Gives 64 lowercase hex characters for 32 hash bytes.
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Debug log helper
        /// </summary>
        private static async Task LogDebugAsync(string message)
        {
            try
            {
                string debugPath = Path.Combine(Path.GetTempPath(), "uninstall_survey_debug.txt");
                string content = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
                // Concurrent fire-and-forget calls can collide on the file lock; any such failure
                // is dropped silently.
                await File.AppendAllTextAsync(debugPath, content);
            }
            catch
            {
                // Debug log hatalarını sessizce geç
            }
        }

        /// <summary>
        /// Log dosyası yolunu döndürür
        /// </summary>
        public static string GetLogFilePath()
        {
            // Must stay in step with the path used in LogDebugAsync.
            return Path.Combine(Path.GetTempPath(), "uninstall_survey_debug.txt");
        }

        /// <summary>
        /// Detaylı hata bilgilerini log dosyasına kaydet
        /// </summary>
        private static async Task LogDetailedErrorAsync(string operation, Exception ex, string additionalInfo = "")
        {
            try
            {
                var errorDetails = new StringBuilder();
                errorDetails.AppendLine($"=== HATA DETAYI - {operation} ===");
                errorDetails.AppendLine($"Zaman: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                errorDetails.AppendLine($"Hata Mesajı: {ex.Message}");
                errorDetails.AppendLine($"Hata Tipi: {ex.GetType().Name}");
                
                if (!string.IsNullOrEmpty(additionalInfo))
                {
                    errorDetails.AppendLine($"Ek Bilgi: {additionalInfo}");
                }

                if (ex.InnerException != null)
                {
                    errorDetails.AppendLine($"İç Hata: {ex.InnerException.Message}");
                }

                errorDetails.AppendLine($"Stack Trace: {ex.StackTrace}");
                errorDetails.AppendLine($"===========================================");
                errorDetails.AppendLine();

                await LogDebugAsync(errorDetails.ToString());
            }
            catch
            {
                // Hata loglama hatalarını sessizce geç
            }
        }

        /// <summary>
        /// Ağ bağlantısını test et
        /// </summary>
        private static async Task<bool> TestNetworkConnectivityAsync(string url)
        {
            try
            {
                await LogDebugAsync($"[NETWORK] Bağlantı testi başlatılıyor: {url}");
                
                // Basit bir GET isteği ile bağlantıyı test et
                using var testClient = new HttpClient();
                // Kept shorter than the 30-second post timeout, and uses its own client so the
                // shared timeout is not changed.
                testClient.Timeout = TimeSpan.FromSeconds(10);
                
                // .php uzantısı çıkarılmış adresi test et
                var response = await testClient.GetAsync(url.Replace(".php", ""));
                
                await LogDebugAsync($"[NETWORK] Sunucu yanıtı: {response.StatusCode}");
                await LogDebugAsync($"[NETWORK] Sunucu başlıkları: {response.Headers}");
                
                // A 404 still shows the host is reachable, so it counts as connected.
                return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NotFound;
            }
            catch (Exception ex)
            {
                await LogDetailedErrorAsync("NETWORK_TEST", ex, $"URL: {url}");
                return false;
            }
        }

        #endregion
    }
}
