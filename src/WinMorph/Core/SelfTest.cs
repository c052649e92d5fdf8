using WinMorph.Shell;

namespace WinMorph.Core
{
    /// <summary>--selftest &lt;file&gt;: the checks the code holds for it; the exit code is 0 when all pass.</summary>
    public static class SelfTest
    {
        public static int Run(string arg)
        {
            // a generated .cur at arg must load as a cursor
            return CursorSkin.SelfCheck(arg) ? 0 : 1;
        }
    }
}
