using System;
using System.IO;

namespace MosaicCensorSystem.Utils
{
    /// <summary>
    /// 진단 로그 — %LOCALAPPDATA%\IxlaVio\diagnostics.log 와 콘솔에 시각과 함께 한 줄씩 남긴다.
    /// 로그 실패가 앱을 멈추면 안 되므로 절대 예외를 던지지 않는다.
    /// </summary>
    public static class DiagLog
    {
        private static readonly object _lock = new object();
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxlaVio", "diagnostics.log");

        public static void Log(string category, string message, Exception exception = null)
        {
            try
            {
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{category}] {message}";
                if (exception != null) line += Environment.NewLine + exception;
                Console.WriteLine(line);
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
            }
            catch { /* 진단 로그 실패는 무시 */ }
        }
    }
}
