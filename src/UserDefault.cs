/*
 * Keeps user settings as a JSON object in memory, backed by the encrypted file usercfg in the user
 * folder and shared through the instance that Shared creates on first call. Changes from SetObject
 * stay in memory until Flush rewrites the whole file.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FormatConvert_Mobile
{
    class UserDefault
    {
        JObject jsonObj;
        public static UserDefault instance;

        public UserDefault()
        {
            string strPath = PathManager.UserPathFile("usercfg");
            if (File.Exists(strPath)){
				var text = File.ReadAllText(strPath);
				// Plain JSON is accepted and at once rewritten encrypted. Any exception here,
				// including one from the cast or from Flush, sends the text through Decrypt
				// instead, and an error there leaves the constructor.
				try
				{
					jsonObj = (JObject)JsonConvert.DeserializeObject(text);
					Flush();
				}
				catch (Exception)
				{
					text = CryptoHelper.Decrypt(text);
					jsonObj = (JObject)JsonConvert.DeserializeObject(text);
				}
            }
            else{
                jsonObj = new JObject();
            }
        }

        public static UserDefault Shared()
        {
            if (instance == null)
            {
                instance = new UserDefault();
            }
            return instance;
        }


        public void SetObject(string key,string value)
        {
            jsonObj[key] = value;
        }
        
        public string ObjectForKey(string key,string defaultValue="")
        {
            if (!jsonObj.ContainsKey(key)) return defaultValue;
            return jsonObj[key].ToString();
        }
        public void Flush()
        {
            string str = JsonConvert.SerializeObject(jsonObj);
            var encryptString = CryptoHelper.Encrypt(str);
            File.WriteAllText(PathManager.UserPathFile("usercfg"),encryptString );
        }
    }
}
