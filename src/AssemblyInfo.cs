using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TalviMex.Control.Tests")]
