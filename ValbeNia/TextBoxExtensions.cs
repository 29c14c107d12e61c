namespace ValbeNia;

/// <summary>
/// TextBox.PlaceholderText does not exist on .NET Framework 4.8; the hint is kept as the box's
/// accessible description.
/// </summary>
internal static class TextBoxExtensions
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? string.Empty;
            set => box.AccessibleDescription = value;
        }
    }
}
