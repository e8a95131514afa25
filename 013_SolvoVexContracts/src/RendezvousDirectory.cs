/*
 * Holds a device directory update and a signed wrapper that pairs it with a device lease proof and
 * a signature.
 */
namespace SolvoVex.Contracts;
public sealed record DeviceDirectoryUpdate(string DeviceNote,string ComputerName,string ClientVersion,string[] LocalAddresses,string ReadKeyHash,bool Remove=false);
public sealed record SignedDeviceDirectoryUpdate(PersistentDeviceLeaseProof DeviceProof,DeviceDirectoryUpdate Update,string MetadataSignature);
