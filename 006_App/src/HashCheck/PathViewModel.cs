/*
 * Checks whether each kill switch script file still matches a hash stored in protected
 * credentials, and stores new hashes when the scripts change. PathViewModel wraps one CustomScript
 * and hashes its file when it is built. It exposes HashesNotEquals for binding, and both a path
 * edit and the confirm command can clear it. KillSwitchViewModel loads the stored hashes (Server
 * for the on script, Token for the off script) and builds one PathViewModel per script.
 * ApplyKillSwitches asks each for its current hash and writes both back when either one no longer
 * matches.
 */
using System.IO;
using System.Windows.Input;
using App.Commands;
using App.Localization;
using App.Scripts;
using Credentials;
using CustomScripts;
using EnumBinding;
using HashCheck;
using KillSwitchScripts;
using SettingsProtection;

namespace HashCheck
{
    class PathViewModel : ObservableViewModel, IScriptSettings
    {
        /// <summary>
        /// Stored hash passed in at construction and used as the reference in GetCurrentPath; it is
        /// null when KillSwitchViewModel found neither script file.
        /// </summary>
        private readonly string _originalHash;
        /// <summary>
        /// Path at construction time; editing Path back to this value raises the mismatch flag
        /// again unless recalculation was confirmed.
        /// </summary>
        private readonly string _originalValue;

        /// <summary>
        /// Set only by the confirm command; once true, GetCurrentPath always rehashes the file and
        /// the Path setter no longer sets the mismatch flag.
        /// </summary>
        private bool _confirmeRecalculation;
        private bool _hashesNotEquals;
        private string _path;

        private readonly CustomScript _settings;

        private readonly System.Windows.Input.ICommand _cmdConfirmRecalculateHashes;

        public PathViewModel(CustomScript script, string generatedHash)
        {
            // Must be assigned first, because every later Settings read just returns this field.
            _settings = script;
            _originalValue = Settings.Path;
            _originalHash = generatedHash;
            _cmdConfirmRecalculateHashes = new RelayCommand(CmdRecalculateHashes, null);
            _path = Settings.Path;
            var result = ScriptRunner.ComputeFileHash(Settings.Path);
            // Starts true whenever the fresh hash differs from the stored one, for example when no
            // stored hash was passed (null) and the file hashes to a non-null value.
            HashesNotEquals = result != _originalHash;
        }

        public System.Collections.IEnumerable AvailableCustomScriptVisibilities
        {
            get
            {
                return new EnumValuesExtension(typeof(Calmedor.Configuration.CustomScriptVisibility)).ProvideValue();
            }
        }

        public System.Collections.IEnumerable AvailableCustomScriptInvokeAs
        {
            get
            {
                return new EnumValuesExtension(typeof(Calmedor.Configuration.CustomScriptInvokeAs)).ProvideValue();
            }
        }

        public bool HashesNotEquals
        {
            get
            {
                return _hashesNotEquals;
            }
            private set
            {
                SetProperty(ref _hashesNotEquals, value, nameof(HashesNotEquals));
            }
        }

        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                // Skips no-op assignments, so neither the script nor the mismatch flag is touched.
                if (value == _path) return;
                _path = value;
                Settings.Path = value;
                // A new path is no longer described by the stored hash, so the warning is dropped;
                // going back to the original path sets it true again unless the user already
                // confirmed.
                if (value != _originalValue)
                {
                    HashesNotEquals = false;
                }
                else if (!_confirmeRecalculation)
                {
                    HashesNotEquals = true;
                }
                RaisePropertyChanged("msg_confirm_recalculation");
            }
        }

        public CustomScript Settings
        {
            get
            {
                return _settings;
            }
        }

        public ICommand CommandConfirmRecalculateHashes
        {
            get { return _cmdConfirmRecalculateHashes; }
        }

        /// <summary>
        /// Returns the hash to store, and reports through result whether it equals the stored hash.
        /// If the path is unchanged and nothing was confirmed, the stored hash is returned with
        /// result true and the file is not read. Otherwise the file at the current path is hashed
        /// and compared.
        /// </summary>
        public string GetCurrentPath(out bool result)
        {
            var currentValue = Settings.Path;
            if (_confirmeRecalculation || _originalValue != currentValue)
            {
                currentValue = ScriptRunner.ComputeFileHash(Settings.Path);
                result = currentValue == _originalHash;
            }
            else
            {
                result = true;
                return _originalHash;
            }

            return currentValue;
        }

        /// <summary>
        /// The command parameter is ignored; this clears the warning and forces later
        /// GetCurrentPath calls to rehash.
        /// </summary>
        private void CmdRecalculateHashes(object context)
        {
            HashesNotEquals = false;
            _confirmeRecalculation = true;
        }
    }
}

namespace KillSwitch
{
    class KillSwitchViewModel : App.KillSwitch.IKillSwitch
    {
        private readonly SettingsProtector _settingsProtector;

        private readonly IScriptSettings _modelOnOneshotUp;

        private readonly IScriptSettings _modelOnOneshotDown;

        public KillSwitchViewModel(KillSwitchSettings.KillSwitch2 mainSettings, SettingsProtector settingsProtector)
        {
            _settingsProtector = settingsProtector;

            string script1StoredHash = null;
            string script2StoredHash = null;

            // Credentials are loaded only if at least one script file exists; otherwise both
            // stored hashes stay null.
            if (File.Exists(mainSettings.KillSwitchOn.Path) || File.Exists(mainSettings.KillSwitchOff.Path))
            {
                var credentials = settingsProtector.LoadCredentials();
                script1StoredHash = credentials.Server;
                script2StoredHash = credentials.Token;
            }

            _modelOnOneshotUp = new PathViewModel(mainSettings.KillSwitchOn, script1StoredHash);

            _modelOnOneshotDown = new PathViewModel(mainSettings.KillSwitchOff, script2StoredHash);
        }

        public IScriptSettings KillSwitchOnVM
        {
            get { return _modelOnOneshotUp; }
        }

        public IScriptSettings KillSwitchOffVM
        {
            get { return _modelOnOneshotDown; }
        }

        public void ApplyKillSwitches()
        {
            bool result1;
            // The casts hold because the constructor always builds PathViewModel instances for
            // both properties.
            var script1Hash = ((PathViewModel)KillSwitchOnVM).GetCurrentPath(out result1);

            bool result2;
            var script2Hash = ((PathViewModel)KillSwitchOffVM).GetCurrentPath(out result2);

            // Saves only when at least one hash differs, but then writes both. The credentials are
            // reloaded first so that their other fields go back as they were loaded.
            if (!(result1 && result2))
            {
                var settings = _settingsProtector.LoadCredentials();
                settings.Server = script1Hash;
                settings.Token = script2Hash;
                _settingsProtector.Protect(settings);
            }
        }
    }
}
