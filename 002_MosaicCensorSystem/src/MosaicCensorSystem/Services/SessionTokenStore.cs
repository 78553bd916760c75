/*
 * Keeps one login session on disk as JSON, encrypted with Windows DPAPI for the current user, in a
 * file under the local application data folder. Load first decrypts with the extra entropy bytes
 * and falls back to no entropy if that fails. When the fallback works, Load writes the record back
 * through Save so the next read uses the entropy format. Load turns every failure into null, Save
 * reports errors only on the console, and Clear ignores delete errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MosaicCensorSystem.Services
{
    /// <summary>
    /// 세션 토큰을 %LOCALAPPDATA%\BetaChip\session_token.json 에 DPAPI 암호화 저장.
    /// </summary>
    public static class SessionTokenStore
    {
        /// <summary>
        /// This field hides System.IO.Path inside the class, so the class's own path calls must be
        /// fully qualified.
        /// </summary>
        private static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxlaVio", "session_token.json");

        /// <remarks>
        /// DPAPI CurrentUser 암호화에 entropy(salt) 추가.
        /// entropy 없이 암호화된 파일과의 backward compat 을 위해 fallback 로직 유지.
        /// </remarks>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("<DPAPI_ENTROPY_PLACEHOLDER>");

        public class StoredSession
        {
            public string SessionToken { get; set; }
            public string Email { get; set; }
            public string Tier { get; set; }
            public string UserId { get; set; }
            public string FullName { get; set; }
            public DateTime ObtainedAt { get; set; }
            public DateTime LastVerifiedAt { get; set; }
        }

        public static StoredSession Load()
        {
            try
            {
                if (!File.Exists(Path)) return null;
                byte[] encrypted = File.ReadAllBytes(Path);
                byte[] decrypted;
                // This is set only when the entropy-less decryption succeeds, and it triggers the
                // re-save below.
                bool legacyFormat = false;
                try
                {
                    // 신규 (entropy 있음)
                    decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                }
                catch
                {
                    // 레거시: entropy 없이 암호화된 파일 — fallback
                    decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    legacyFormat = true;
                }
                // Decryption yields the exact UTF-8 bytes that Save encoded, so decoding them
                // restores the serialized JSON text.
                string json = Encoding.UTF8.GetString(decrypted);
                var stored = JsonSerializer.Deserialize<StoredSession>(json);
                // 레거시로 읽혔으면 바로 entropy 있는 포맷으로 재저장 (다음 로드는 깔끔)
                if (legacyFormat && stored != null) Save(stored);
                return stored;
            }
            catch
            {
                // A missing file, a failure of both decryption attempts and malformed JSON all
                // reach the caller as null, the same as having no session.
                return null;
            }
        }

        public static void Save(StoredSession session)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(Path);
                // Creating the directory first lets the first save work on a machine where the app
                // folder does not exist yet.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                string json = JsonSerializer.Serialize(session);
                byte[] plain = Encoding.UTF8.GetBytes(json);
                // Only the same Windows user can decrypt the result, and only with the same
                // entropy bytes that Load tries first.
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                // The whole file is overwritten, so only the latest session is kept.
                File.WriteAllBytes(Path, encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ 세션 저장 실패: " + ex.Message);
            }
        }

        public static void Clear()
        {
            // A missing file is skipped and any delete failure is ignored, so callers cannot tell
            // whether removal happened.
            try { if (File.Exists(Path)) File.Delete(Path); }
            catch { }
        }
    }
}
