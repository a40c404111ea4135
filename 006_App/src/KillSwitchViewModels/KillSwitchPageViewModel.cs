/*
 * Builds the page model for two kill-switch scripts, on and off, each wrapped in a script view
 * model made from its settings entry and an optional stored script text. The script texts live in
 * the protected credentials. The constructor reads them only when a script file already exists,
 * and SaveKillSwitchPaths writes both back through the same protector.
 */
using System.IO;

namespace KillSwitchViewModels
{
    internal class KillSwitchPageViewModel : IKillSwitchScriptsViewModel
    {
        private readonly IDataProtector dataProtector;
        private readonly IKillSwitchScriptViewModel killSwitchOnVM;
        private readonly IKillSwitchScriptViewModel killSwitchOffVM;


        public KillSwitchPageViewModel(SettingsCU e, IDataProtector i)
        {
            {
                dataProtector = i;
                string o;
                string p;
                // If either file exists, both stored texts are loaded; if neither exists, both
                // view models start with a null script and the protector is not read.
                if (File.Exists(e.KillSwitchOn.Path) || File.Exists(e.KillSwitchOff.Path))
                {
                    ProtectedCredentials t = i.Unprotect();
                    o = t.KillSwitchOn;
                    p = t.KillSwitchOff;
                    killSwitchOnVM = new KillSwitchScriptViewModel(e.KillSwitchOn, o);
                    killSwitchOffVM = new KillSwitchScriptViewModel(e.KillSwitchOff, p);
                }
                else
                {
                    o = null;
                    p = null;
                    killSwitchOnVM = new KillSwitchScriptViewModel(e.KillSwitchOn, o);
                    killSwitchOffVM = new KillSwitchScriptViewModel(e.KillSwitchOff, p);
                }
            }
        }


        public IKillSwitchScriptViewModel KillSwitchOnVM => killSwitchOnVM;


        public IKillSwitchScriptViewModel KillSwitchOffVM => killSwitchOffVM;


        public void SaveKillSwitchPaths()
        {
            {
                // These casts hold because the constructor only ever creates
                // KillSwitchScriptViewModel instances.
                string e = ((KillSwitchScriptViewModel)KillSwitchOnVM).GetScript(out bool i);
                string o = ((KillSwitchScriptViewModel)KillSwitchOffVM).GetScript(out bool p);
                if (i && p)
                {
                    return;
                }
                // Reading the current credentials first keeps the rest of their content when both
                // script fields are replaced and protected again.
                ProtectedCredentials s = dataProtector.Unprotect();
                {
                    s.KillSwitchOn = e;
                    s.KillSwitchOff = o;
                    dataProtector.Protect(s);
                }
            }
        }
    }
}
