/*
 * Result of checking a mod's install; Unknown is the zero default.
 */
namespace FenriTra.App.Models;

public enum ModInstallState
{
    Unknown = 0,
    Installed = 1,
    Missing = 2,
    Outdated = 3
}
