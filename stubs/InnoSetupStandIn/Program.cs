// Stand-in for an Inno Setup installer, its uninstaller (unins000.exe) and an update bundle, which
// these machines lack. It installs nothing: it appends the arguments it was started with, as one
// line, to a file beside itself named after its own path plus ".log", and ends with 0.
File.AppendAllText(Environment.ProcessPath + ".log", string.Join(" ", args) + Environment.NewLine);
return 0;
