/*
 * Contract that returns the current monitor topology on request.
 */
using Fenestrae.Core.Models;

namespace Fenestrae.Core.Interfaces;

public interface IMonitorService
{
    MonitorTopology GetCurrentTopology();
}
