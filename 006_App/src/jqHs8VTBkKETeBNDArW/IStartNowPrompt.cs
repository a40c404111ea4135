/*
 * Offers start-now and back commands plus an IsBusy flag for a prompt.
 */
using System.Windows.Input;
namespace jqHs8VTBkKETeBNDArW;

public interface IStartNowPrompt
{
	bool IsBusy { get; }

	ICommand CommandStartNow { get; }

	ICommand CommandBack { get; }
}
