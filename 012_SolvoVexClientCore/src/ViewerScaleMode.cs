using SolvoVex.Contracts;
namespace SolvoVex.Client.Core;
/// <summary>
/// Fit is zero and therefore the default scale mode.
/// </summary>
public enum ViewerScaleMode { Fit, Center }
