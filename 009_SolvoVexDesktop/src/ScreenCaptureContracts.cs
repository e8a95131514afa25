/*
 * Declares the video evaluation modes and a disposable, named screen capture source. Its Capture
 * call returns one CapturedScreenFrame and takes an optional cancellation token.
 */
using System;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using ZenvaNix.Realtime.Video.Windows;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using Vortice.Direct3D11;

namespace SolvoVex.Desktop
{
	enum VideoEvaluationMode { None, Jrs4, Jrs5 }
	interface IScreenCaptureSource : IDisposable
	{
		string Name { get; }
		CapturedScreenFrame Capture(CancellationToken cancellationToken = default);
	}
}
