namespace SolvoVex.Desktop
{
}
