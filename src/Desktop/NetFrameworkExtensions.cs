namespace Desktop;

/// <summary>Members that the documents use and that .NET Framework 4.8 lacks.</summary>
internal static class NetFrameworkExtensions
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(TextBox textBox)
    {
        /// <summary>Mono's TextBox has no cue banner, so the placeholder is kept as the box's accessible name.</summary>
        public string PlaceholderText
        {
            set => textBox.AccessibleName = value;
        }
    }
}
