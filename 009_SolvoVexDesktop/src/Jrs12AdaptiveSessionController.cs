using System.Collections.Concurrent;

namespace SolvoVex.Desktop
{
}
