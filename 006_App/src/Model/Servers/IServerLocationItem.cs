/*
 * Presents one server location within its parent ServerGroup, with a connect command and an
 * editable custom server string.
 */
using System.Windows.Input;
using A2f8mvTbErbI2RxlOee;
using nb3MZRTQatkGb3GGkpH;
namespace Model.Servers;

public interface IServerLocationItem
{
	ServerLocation Location { get; }

	ServerGroup Parent { get; }

	ICommand CommandConnect { get; }

	string CustomServer { get; set; }
}
