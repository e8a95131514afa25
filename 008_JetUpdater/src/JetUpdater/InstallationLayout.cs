/*
 * Holds three layout strings: payload prefix, inventory name and header.
 */
namespace JetUpdater;

public sealed record InstallationLayout(string PayloadPrefix, string InventoryName, string InventoryHeader);
