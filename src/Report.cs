using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FolderOrg
{
    // 문제 보고 — 사용자가 적은 글, 메일, 환경 정보, 첨부 파일을 홈페이지로 보낸다.
    internal static class Report
    {
        /// <summary>보고에 함께 실리는 정보: 프로그램·버전, OS·런타임, 쓰는 설정, 실패 목록.</summary>
        public static string Info(Settings s, IEnumerable<string> failures)
        {
            var sb = new StringBuilder();
            sb.AppendLine(AppInfo.Name + " " + AppInfo.VersionText + " " + AppInfo.Edition);
            sb.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitProcess ? " (64비트)" : " (32비트)"));
            sb.AppendLine("런타임: " + (Type.GetType("Mono.Runtime") != null ? "Mono " : ".NET ") + Environment.Version);
            sb.AppendLine(string.Format("설정: 폴더={0} 정리={1} 하위폴더={2} 오래된={3}일/{4} 자동시작={5} 감시={6}({7}분) 폴더열기={8}",
                s.TargetOrDefault, s.Sort, s.MoveSubfolders, s.OldDays, s.OldAction, s.AutoStart, s.AutoWatch, s.WatchMinutes, s.OpenFolder));
            if (failures != null)
                foreach (string f in failures) sb.AppendLine("실패: " + f);
            return sb.ToString();
        }

        /// <summary>
        /// multipart/form-data로 보낸다. 보냈으면 null, 아니면 짧은 까닭.
        /// </summary>
        public static async Task<string> SendAsync(string url, string body, string mail, string info,
                                                   IEnumerable<string> attachments, CancellationToken token)
        {
            try
            {
                using (var form = new MultipartFormDataContent())
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    form.Add(new StringContent(body ?? "", Encoding.UTF8), "body");
                    form.Add(new StringContent(mail ?? "", Encoding.UTF8), "mail");
                    form.Add(new StringContent(info ?? "", Encoding.UTF8), "info");
                    foreach (string a in attachments ?? new string[0])
                    {
                        if (!File.Exists(a)) return "첨부 파일이 없습니다: " + a;
                        form.Add(new ByteArrayContent(File.ReadAllBytes(a)), "file", Path.GetFileName(a));
                    }
                    using (var resp = await http.PostAsync(url, form, token).ConfigureAwait(false))
                    {
                        if (resp.IsSuccessStatusCode) return null;
                        return string.Format("서버가 받지 않았습니다(HTTP {0})", (int)resp.StatusCode);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return "보내기를 취소했습니다"; }
            catch (OperationCanceledException) { return "서버가 답하지 않습니다(시간 초과)"; }
            catch (HttpRequestException) { return "서버에 연결할 수 없습니다"; }
            catch (Exception ex) { return "보내지 못했습니다: " + ex.Message; }
        }
    }
}
