// Replacement for the native file dialog library (NativeFileDialogSharp): the dialog is a prompt on
// standard output naming the filter and folder, answered by a path on standard input; an empty
// line cancels, and the end of input is an error.
namespace NativeFileDialogSharp;

public class DialogResult {
    public string Path { get; private init; }
    public string ErrorMessage { get; private init; }
    public bool IsError => ErrorMessage != null;
    public bool IsCancelled { get; private init; }
    public bool IsOk => !IsError && !IsCancelled;

    internal static DialogResult Ask(string verb, string filterList, string defaultPath) {
        Console.WriteLine($"{verb} file ({filterList ?? "*"}) in {defaultPath ?? Environment.CurrentDirectory}:");
        string line = Console.ReadLine();
        if (line == null) return new DialogResult { ErrorMessage = "no input to choose a file from" };
        if (line.Trim().Length == 0) return new DialogResult { IsCancelled = true };
        return new DialogResult { Path = System.IO.Path.GetFullPath(line.Trim(), defaultPath ?? Environment.CurrentDirectory) };
    }
}

public static class Dialog {
    public static DialogResult FileOpen(string filterList = null, string defaultPath = null) => DialogResult.Ask("open", filterList, defaultPath);

    public static DialogResult FileSave(string filterList = null, string defaultPath = null) => DialogResult.Ask("save", filterList, defaultPath);
}
