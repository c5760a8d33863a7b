using System.Runtime.CompilerServices;

// The AI components derive from BitComponentBase and override its private protected members.
[assembly: InternalsVisibleTo("Bit.BlazorUI.AI")]
[assembly: InternalsVisibleTo("Bit.BlazorUI.AI.Core")]
[assembly: InternalsVisibleTo("Bit.BlazorUI.Tests")]
