// The X11 tests share one Xvfb and DISPLAY, and the desktop app tests change the process directory.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// The recorder's upload test in WelveLia.Tests, which starts the server, uses the Xvfb and messaging-host helpers.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("WelveLia.Tests")]
