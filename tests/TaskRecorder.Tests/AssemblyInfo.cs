// The X11 tests share one Xvfb and DISPLAY, and the desktop app tests change the process directory.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
