// Stand-in for Paraiba, an outside utility library that no registry serves: only XEncoding.SJIS,
// the Shift-JIS encoding, which MainForm writes the instrumented sources with.
using System.Text;

namespace Paraiba.Text
{
    public static class XEncoding
    {
        public static readonly Encoding SJIS = Encoding.GetEncoding("shift_jis");
    }
}
