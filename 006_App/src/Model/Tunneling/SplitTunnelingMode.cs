/*
 * Lists split tunnelling modes under a Setting attribute; only None, with value zero, is defined.
 */
using UMCVUZAEtq8yDv2ChK;
namespace Model.Tunneling;

[Setting("SplitTunnelingMode")]
internal enum SplitTunnelingMode
{
	None = 0
}
