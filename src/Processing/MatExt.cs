using System;
using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>
/// 本扩展用 <see cref="Apply"/> 实现 builder 风格，链式操作一眼看全流水线。
/// </summary>
internal static class MatExt
{
    /// <summary>
    /// 在 self 上原地应用 op（OpenCvSharp void 风格），返回 self 本身以支持链式。
    /// </summary>
    public static Mat Apply(this Mat m, Action<Mat> op)
    {
        // op must mutate m in place; a new Mat it builds would be lost.
        op(m);
        // Same instance returned, so chained calls keep working on one buffer.
        return m;
    }

}
