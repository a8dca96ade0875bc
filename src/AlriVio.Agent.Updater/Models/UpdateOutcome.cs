/*
 * Result states an update attempt can end in.
 */
namespace AlriVio.Agent.Updater.Models;

public enum UpdateOutcome
{
    Pending,
    Succeeded,
    Failed,
    RolledBack,
}
