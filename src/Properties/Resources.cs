namespace melneMex.Properties;

internal static class Resources
{
    // the date the program was built: when its assembly was written
    internal static string BuildDate => File.GetLastWriteTimeUtc(typeof(Resources).Assembly.Location).ToString("yyyy-MM-dd");
}
