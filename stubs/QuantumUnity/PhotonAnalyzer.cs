// Stand-in for the simulation engine's analyzer attributes namespace, imported by two engine scripts that use none of it.
namespace Photon.Analyzer
{
}
