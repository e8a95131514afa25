using System.Windows.Forms;

namespace SolvoVex.Desktop
{
}
