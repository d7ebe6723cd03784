/*
 * Declares one call that returns the current LicenseStatus.
 */
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

public interface ILicenseService
{
    LicenseStatus GetCurrentStatus();
}
