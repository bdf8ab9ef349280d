using System;

namespace JaldaTec.Loader
{
    /// <summary>Bản dịch UI Loader. Mặc định giữ nguyên tiếng Việt; có thể gán hàm dịch qua <see cref="Translate"/>.</summary>
    public static class UiText
    {
        private static Func<string, string> _translate = s => s;

        public static Func<string, string> Translate
        {
            get => _translate;
            // Assigning null restores the identity function, so L never calls a null delegate.
            set => _translate = value ?? (s => s);
        }

        /// <summary>Dịch một chuỗi UI; nếu callback lỗi thì fallback tiếng Việt gốc.</summary>
        public static string L(string vi)
        {
            // A null result or thrown exception returns the input unchanged.
            try { return _translate(vi) ?? vi; }
            catch (Exception) { return vi; }
        }
    }
}
