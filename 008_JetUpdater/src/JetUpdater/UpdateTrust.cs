namespace JetUpdater;public sealed record UpdateTrust(string Product,string Channel,string Platform,string Source,string PublicKey);
