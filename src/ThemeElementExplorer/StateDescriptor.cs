/*
 * Describes one part and state candidate of a theme class. Guess marks existence that is not
 * declared.
 */
namespace ThemeElementExplorer
{
    public class StateDescriptor
    {
        public int PartId { get; set; }
        public string? PartName { get; set; }

        public int StateId { get; set; }
        public string? StateName { get; set; }

        public bool Guess { get; set; }
    }
}
