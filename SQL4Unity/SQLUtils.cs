/*
 * Resolves where a .s4u database is read from. On first use it copies the file from its source
 * into Application.persistentDataPath and returns that folder with a trailing slash. A local
 * source is copied at once with File.Copy. An Android source is read through WWW while the call
 * blocks. A URL or WebGL source is downloaded by a coroutine on the shared mono behaviour, and its
 * end is reported through the shared callBack. Callers set mono and callBack before asking for the
 * path when the copy may be asynchronous.
 */
using UnityEngine;
using System;
using System.Collections;

namespace SQL4Unity
{
	public static class ErrMsg
	{
		public static void Log(string message)
		{
			Debug.Log (message);
		}
	}

	public static class Utility 
	{
		/// <summary>
		/// Host for the download coroutines. When it is null, a URL or WebGL source is not
		/// downloaded and only a message is logged.
		/// </summary>
		public static MonoBehaviour mono;
		/// <summary>
		/// Receives true after an asynchronous copy succeeds or an existing copy is found, and
		/// false after a failed download. It is never called for the File.Copy or Android copies.
		/// </summary>
		public static Action<bool> callBack;

		/// <summary>
		/// Joins the lower-cased parts with seperator, which defaults to "_" when null or empty,
		/// and leaves out empty table or column parts. For example ("Game", "Items", null, null)
		/// gives "game_items". database must not be null.
		/// </summary>
		public static string makeName(string database, string table, string column, string seperator)
		{
			if (string.IsNullOrEmpty (seperator))
				seperator = "_";
				
			string name = database.ToLower ();

			if (!string.IsNullOrEmpty (table))
				name = name + seperator + table.ToLower ();

			if (!string.IsNullOrEmpty (column))
				name = name + seperator + column.ToLower ();

			return name;
		}

		/// <summary>
		/// Values of different runtime types never match, so a boxed int 5 against a boxed long 5
		/// gives false without reaching Compare.compare.
		/// </summary>
		public static bool compare(string operand, object arg1, object arg2)
		{
			if (arg1.GetType () != arg2.GetType ())
				return false;
			
			return Compare.compare (operand, arg1, arg2);				
		}

		public static void reportError(Exception ex)
		{
			ErrMsg.Log ("SQL For Unity Error");
			ErrMsg.Log (ex.Message);	
			ErrMsg.Log (ex.StackTrace);							
		}

		/// <summary>
		/// Appends the .s4u extension when it is absent, so "save" is looked for as save.s4u inside
		/// path. The result is the persistent folder, not the file path.
		/// </summary>
		public static string GetDBPath(string name, string path)
		{	
			if (!name.EndsWith (".s4u"))
				name += ".s4u";
			
			string origPath = System.IO.Path.Combine(path, name);

			return CopyDB (name, origPath);
		}

		public static string GetDBPath(string name)
		{	
			// In the editor the database is used in place under StreamingAssets, so nothing is
			// copied and callBack is not called.
			if (Application.isEditor) 
			{
				return Application.streamingAssetsPath + "/"; 
			}

			if(!name.EndsWith(".s4u"))
				name = name + ".s4u";
            
			string origPath = System.IO.Path.Combine(Application.streamingAssetsPath, name);

			return CopyDB(name,origPath);
		}

		static string CopyDB(string name, string origPath)
		{
			string newPath = System.IO.Path.Combine(Application.persistentDataPath, name);

			// An empty name copies nothing and returns the combined path, which is then the folder
			// itself with no trailing slash.
			if (string.IsNullOrEmpty (name)) 
			{
				return newPath;
			}

			try 
			{
				// An existing copy is never overwritten, so a changed source is not picked up
				// while the persistent file exists.
				if (System.IO.File.Exists(newPath)) 
				{
					// A URL or WebGL source is waited for through callBack, so the existing copy is
					// reported there too, on the next frame, once the caller holds the path.
					if (mono != null && (origPath.StartsWith("file://") || origPath.StartsWith("http") || Application.platform == RuntimePlatform.WebGLPlayer))
						mono.StartCoroutine (Copied ());
					return Application.persistentDataPath + "/";	// database exists
				}

				// A URL source is checked before the platform, so it downloads asynchronously even
				// on Android.
				if (origPath.StartsWith("file://") || origPath.StartsWith("http")) 
				{
					if (mono != null) 
					{
						mono.StartCoroutine (GetFile (name, origPath, newPath));						
					} 
					else
					{
						ErrMsg.Log("MonoBehaviour required for external database. Please refer to the SQL4Unity Documentation");
					}					
				} 
				else if (Application.platform == RuntimePlatform.Android) 
				{
					DoWWW_Android(name,origPath,newPath);
				} 
				else if (Application.platform == RuntimePlatform.WebGLPlayer) 
				{
					if (mono != null)
					{
						mono.StartCoroutine (GetFile (name, origPath, newPath));
					} 
					else 
					{
						ErrMsg.Log ("MonoBehaviour required for WebGL. Please refer to the SQL4Unity Documentation");
					}
				}
				else 
				{
					// Throws if origPath is missing; the catch below logs both paths and throws
					// the exception on to the caller.
					System.IO.File.Copy (origPath, newPath);
				}
			}
			catch(Exception ex) 
			{
				ErrMsg.Log ("File Not found at " + origPath);
				ErrMsg.Log ("Or could not copy to " + newPath);
				throw ex;
			}

			// For asynchronous downloads this folder is returned before the file is written, so
			// the caller must wait for callBack.
			return Application.persistentDataPath + "/";
		}

		private static IEnumerator Copied()
		{
			yield return null;
			if (callBack != null)
				callBack(true);
		}

		private static IEnumerator GetFile(string name, string origPath, string newPath )
		{  
			// Runs the download as a nested coroutine on mono, so this routine ends only when
			// DoWWW_WebGL ends.
			yield return mono.StartCoroutine(DoWWW_WebGL(name,origPath,newPath)); 		
		}

		static IEnumerator DoWWW_WebGL(string name, string origPath, string newPath)
		{
			using (WWW w = new WWW(origPath))
			{
				yield return w;
				// Download failures are reported through callBack(false) rather than thrown,
				// because no caller waits on the coroutine to catch them.
				if (string.IsNullOrEmpty (w.error)) 
				{
					System.IO.File.WriteAllBytes (newPath, w.bytes);
					if (callBack != null)
					{
						callBack(true);
					} 
					else 
					{
						ErrMsg.Log("Missing callback for database copy. Please refer to the SQL4Unity documentation");
					}
				} 
				else 
				{
					ErrMsg.Log ("Database " + name + " not found at " + origPath);
					ErrMsg.Log ("Error:" + w.error);

					if (callBack != null)
					{
						callBack(false);
					} 
					else 
					{
						ErrMsg.Log("Missing callback for database copy. Please refer to the SQL4Unity documentation");
					}
				}
			}
		}

		static void DoWWW_Android(string name, string origPath, string newPath)
		{
			using(WWW reader = new WWW(origPath))
			{
				// Spins until WWW finishes and blocks the calling thread meanwhile, so the file is
				// written by the time CopyDB returns.
				while (!reader.isDone) 
				{}

				if( string.IsNullOrEmpty(reader.error) )
				{
					System.IO.File.WriteAllBytes(newPath, reader.bytes);
				}
				else
				{								
					ErrMsg.Log ("Database " + name + " not found at " + origPath);
					ErrMsg.Log ("Error:" + reader.error);
					// Reaches CopyDB's catch, which logs the paths and throws it again to the
					// GetDBPath caller.
					throw new System.IO.FileNotFoundException(reader.error, origPath);
				}
			}		
		}	
	}
}
