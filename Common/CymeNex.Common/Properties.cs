using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("OnlineClient.Tests")]
