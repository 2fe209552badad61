/*
 * Wraps an SDK configuration object to read and write entries by section and entry name. Load must
 * succeed first, and it records the path that a later Save with no argument writes back to.
 * Getters forward the caller's default to the wrapped object. Load, Save and the setters throw an
 * Exception that carries the nonzero return code.
 */
using System;

using hundsun.t2sdk;



namespace TORREBEX.Communication

{

    public class INIConfigHelper

    {

        /// <summary>
        /// Stays null until a successful Load or a Save with an explicit path.
        /// </summary>
        private string _configFile;

        private CT2Configinterface _ini;



        public INIConfigHelper()

        {

            _ini = new CT2Configinterface();

        }



        public void Load(string configFile)

        {

            int res = _ini.Load(configFile);

            if (res != 0)

            {

                throw new Exception("加载配置文件失败：" + res);

            }



            // Recorded only after a zero return code, so a failed Load keeps the previous path.
            _configFile = configFile;

        }



        public string GetString(string section, string entry, string defaultValue = null)

        {

            return _ini.GetString(section, entry, defaultValue);

        }



        public int GetInt(string section, string entry, int defaultValue = 0)

        {

            return _ini.GetInt(section, entry, defaultValue);

        }



        public void SetString(string section, string entry, string value)

        {

            int res = _ini.SetString(section, entry, value);

            if (res != 0)

            {

                string strMessage = "configFile " + section + " " + entry + " " + value + " ";

                throw new Exception("SetString取配置失败：" + res + " " + strMessage);

            }

        }



        public void SetInt(string section, string entry, int value)

        {

            int res = _ini.SetInt(section, entry, value);

            if (res != 0)

            {

                string strMessage = "configFile " + section + " " + entry + " " + value + " ";

                throw new Exception("SetInt取配置失败：" + res + " " + strMessage);

            }

        }



        /// <summary>
        /// The key and the entries marked through SetNeedDecodeItem are only passed on; this class
        /// does no decoding itself.
        /// </summary>
        public void SetDecodeKey(string key)

        {

            _ini.SetDecodeKey(key);

        }



        public void SetNeedDecodeItem(string section, string entry)

        {

            int ret = _ini.SetMustDecodeItem(section, entry);

            if (0 != ret)

            {

                string strMessage = "configFile " + section + " " + entry + " ";

                throw new Exception(string.Format("SetMustDecodeItem fail, retCode:{0}, {1}",

                    ret,strMessage));

            }

        }



        // 如果configFile非空，则写入configFile，否则使用加载时提供的文件写

        public void Save(string configFile = null)

        {

            int res = 0;

            if (!string.IsNullOrEmpty(configFile))

            {

                res = _ini.Save(configFile);

                if (res != 0)

                {

                    throw new Exception("保存配置文件失败：" + res);

                }

                // After a successful save to a new path, that path becomes the target of later
                // Save calls without an argument.
                _configFile = configFile.Clone() as string;

            }

            else

            {

                // Uses the path from the last Load or path-given Save; nothing here checks that
                // one was set.
                res = _ini.Save(_configFile);

                if (res != 0)

                {

                    throw new Exception("保存配置文件失败：" + res);

                }

            }

        }

    }

}
