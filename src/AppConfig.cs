/*
 * Reads client.ini from the program's base directory once at startup into static settings that
 * ApiClient and the generate checks read later. Each line is trimmed and split at its first '=';
 * keys match without regard to case, and unknown keys are ignored. If the file is missing or a
 * read fails, the defaults stay in place.
 */
using System;
using System.IO;

namespace CalraRa
{
    // client.ini(与 CalraRa.exe 同目录)中的设置:Key=Value,启动时读取一次
    public static class AppConfig
    {
        /// <summary>
        /// Empty means no server: ApiClient.Call then returns null for every request.
        /// </summary>
        public static string ServerUrl { get; set; } = "";
        public static string ApiKey { get; set; } = "";
        // 无法连接服务端时是否禁止生成
        public static bool FailClosed { get; set; } = true;
        // 校验升级文件签名的 RSA 公钥(XML);为空时拒绝一切升级
        public static string UpdateKey { get; set; } = "";

        public static void Load()
        {
            try
            {
                // BaseDirectory is used so the file is found even when the working directory
                // differs.
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.ini");
                if (!File.Exists(file)) return;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    // 空行、注释和 [节] 行跳过
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key; the value keeps any further '='
                    // characters, e.g. "ApiKey=a=b" gives "a=b".
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    bool b;
                    if (key.Equals("ServerUrl", StringComparison.OrdinalIgnoreCase)) ServerUrl = val.TrimEnd('/');
                    else if (key.Equals("ApiKey", StringComparison.OrdinalIgnoreCase)) ApiKey = val;
                    else if (key.Equals("FailClosed", StringComparison.OrdinalIgnoreCase) && bool.TryParse(val, out b)) FailClosed = b;
                    else if (key.Equals("UpdateKey", StringComparison.OrdinalIgnoreCase)) UpdateKey = val;
                }
            }
            catch
            {
                // 读取失败时保留默认值
            }
        }
    }
}
