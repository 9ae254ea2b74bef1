using System.Threading.Tasks;
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Interfaces;

/// <summary>
/// Provides update checking capabilities.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Null result means no newer version than currentVersion was found.
    /// </summary>
    Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion);
}
