/*
 * Turns command-line arguments into launch options, and any argument equal to --open-configuration
 * in any letter case turns on opening the page.
 */
using System.Collections.Generic;
using System.Linq;

namespace FileHub.Tray;

public sealed record TrayLaunchOptions(
    bool OpenConfiguration)
{
    public const string OpenConfigurationSwitch = "--open-configuration";

    public static TrayLaunchOptions Parse(IEnumerable<string> args) => new(args.Any(arg => string.Equals(arg, OpenConfigurationSwitch, System.StringComparison.OrdinalIgnoreCase)));
}
