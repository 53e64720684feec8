/// <summary>
/// Fixed install folder, executable file name and full executable path constants.
/// </summary>
public class Constants {
    public const string InstallDir = @"C:\Program Files\SelteDor\";

    public const string AppExeName = "TheSelteDorApp.exe";

    public const string AppExePath = @"C:\Program Files\SelteDor\TheSelteDorApp.exe";
}
