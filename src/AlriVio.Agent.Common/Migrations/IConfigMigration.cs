namespace AlriVio.Agent.Common.Migrations;

/// <summary>
/// A single forward-only migration applied to the agent's state directory.
/// </summary>
public interface IConfigMigration
{
    /// <summary>
    /// Ids give migrations their order; being forward-only, a given Id must keep its meaning once
    /// shipped.
    /// </summary>
    int Id { get; }

    string Description { get; }

    /// <summary>
    /// Works on the state directory path passed in rather than on a fixed location.
    /// </summary>
    void Apply(string stateDir);
}
