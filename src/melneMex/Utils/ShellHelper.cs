using System.Diagnostics;
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace melneMex;

public static class ShellHelper
{
    public static string Bash(this string cmd)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "";
        }
        var escapedArgs = cmd.Replace("\"", "\\\"");

        using var process = new Process()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{escapedArgs}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }
        };

        process.Start();
        using var output = process.StandardOutput;
        string result = output.ReadToEnd();
        process.WaitForExit();

        return result;
    }

    public static bool IsServiceRunning(string serviceName)
    {
        try
        {
            // Create a new process
            using var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "systemctl",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.StartInfo.ArgumentList.Add("is-active");
            process.StartInfo.ArgumentList.Add(serviceName ?? "");

            process.Start();
            using var reader = process.StandardOutput;
            string output = reader.ReadToEnd().Trim();
            process.WaitForExit();

            // Check if the service is active
            return output == "active";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error checking service status: {ex.Message}");
            return false;
        }
    }
    
}
