/*
 * Writes log lines to the console, each tagged with a timestamp and a level, and adds the
 * exception text on a new line when one is given.
 */
namespace Us.Standard.UsTools
{
    /// <summary>日志工具：带时间和级别输出到控制台</summary>
    public static class UsKLogTools
    {
        /// <summary>调试日志</summary>
        public static void D(string msg) => UsWrite("DEBUG", msg, null);

        /// <summary>错误日志，有异常时一并输出</summary>
        public static void E(string msg, Exception ex = null) => UsWrite("ERROR", msg, ex);

        private static void UsWrite(string level, string msg, Exception ex)
        {
            // The timestamp is local time with milliseconds.
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{(ex == null ? "" : Environment.NewLine + ex)}");
        }
    }
}
