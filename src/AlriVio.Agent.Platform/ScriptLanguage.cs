/*
 * Languages a script can be written in, with PowerShell as the zero default.
 */
namespace AlriVio.Agent.Platform;

/// <summary>Jezik skripte.</summary>
public enum ScriptLanguage
{
    PowerShell = 0,
    Cmd = 1,
    Bash = 2,
    Zsh = 3,
    Python3 = 4,
}
