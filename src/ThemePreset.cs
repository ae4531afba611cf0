	/*
	 * Declares a theme preset that pairs an id and a name with a palette and a built-in flag, and
	 * a message-only exception type.
	 */
	using System;

	namespace ElvoNo
	{
	    public sealed class ThemePresetException : Exception
	    {
	        public ThemePresetException(string message) : base(message) { }
	    }

	    public sealed class ThemePreset
	    {
	        public string Id { get; set; }
	        public string Name { get; set; }
	        public bool IsBuiltIn { get; set; }
	        public ThemePalette Palette { get; set; }

	        public override string ToString()
	        {
	            // A null Name yields an empty string, never null.
	            return Name ?? string.Empty;
	        }
	    }

	}
