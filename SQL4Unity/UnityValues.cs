/*
 * Defines serializable copies of Unity value types and object references so they can be stored in
 * table rows. Each type reads and writes its fields by name for serialization, formats itself
 * through DataType.convert, and has a static Get that builds the matching Unity value. Vector3,
 * Vector4, Quaternion and Rect extend Vector2 one float at a time, and Color32 reuses Color's four
 * bytes. Object and GameObject do not hold a Unity object; they store a Resources path or a scene
 * name or tag, and Get looks the object up again.
 */
using System;
using UnityEngine;
using System.Runtime.Serialization;

namespace SQL4Unity
{
	/// <summary>
	/// The keys given to AddValue and GetValue must match between the serialization constructor and
	/// GetObjectData, since they name the stored entries.
	/// </summary>
	[Serializable]
	public class Vector2 : ISerializable
	{
		public float x;
		public float y;

		public Vector2(){}

		/// <summary>
		/// Called by the formatter during deserialization; a key absent from the stored data throws
		/// SerializationException.
		/// </summary>
		public Vector2(SerializationInfo si, StreamingContext sc )
		{
			x = (float)si.GetValue("x", typeof(float));
			y = (float)si.GetValue("y", typeof(float));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("x", x, typeof(float));
			si.AddValue("y", y, typeof(float));
		}

		public Vector2(Vector2 v)
		{
			this.x = v.x;
			this.y = v.y;
		}

		public Vector2(float a, float b)
		{
			this.x = a;
			this.y = b;
		}

		public override String ToString()
		{
			return DataType.convert ("vector2", this).ToString ();
		}

		/// <summary>
		/// Builds a new engine value from the stored fields; v must not be null.
		/// </summary>
		public static UnityEngine.Vector2 Get(Vector2 v)
		{
			return new UnityEngine.Vector2 (v.x,v.y);
		}
	}

	/// <summary>
	/// Adds z to the x and y inherited from Vector2.
	/// </summary>
	[Serializable]
	public class Vector3 : Vector2, ISerializable
	{
		public float z;

		public Vector3(){}

		/// <summary>
		/// The parameterless base constructor runs first, and then all three fields are read here.
		/// </summary>
		public Vector3(SerializationInfo si, StreamingContext sc)
		{
			x = (float)si.GetValue("x", typeof(float));
			y = (float)si.GetValue("y", typeof(float));
			z = (float)si.GetValue("z", typeof(float));
		}

		/// <summary>
		/// ISerializable is listed again on this class, so serializing a Vector3 calls this method
		/// and writes all three floats rather than only x and y.
		/// </summary>
		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("x", x, typeof(float));
			si.AddValue("y", y, typeof(float));
			si.AddValue("z", z, typeof(float));
		}

		public Vector3(Vector3 v)
		{
			this.x = v.x;
			this.y = v.y;
			this.z = v.z;
		}

		public Vector3(float a, float b, float c)
		{
			this.x = a;
			this.y = b;
			this.z = c;
		}

		public override String ToString()
		{
			return DataType.convert ("vector3", this).ToString ();
		}

		public static UnityEngine.Vector3 Get(Vector3 v)
		{
			return new UnityEngine.Vector3 (v.x,v.y,v.z);
		}
	}

	/// <summary>
	/// Adds w; Quaternion and Rect reuse all four floats.
	/// </summary>
	[Serializable]
	public class Vector4 : Vector3, ISerializable
	{
		public float w;

		public Vector4(){}

		public Vector4(SerializationInfo si, StreamingContext sc)
		{
			x = (float)si.GetValue("x", typeof(float));
			y = (float)si.GetValue("y", typeof(float));
			z = (float)si.GetValue("z", typeof(float));
			w = (float)si.GetValue("w", typeof(float));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("x", x, typeof(float));
			si.AddValue("y", y, typeof(float));
			si.AddValue("z", z, typeof(float));
			si.AddValue("w", w, typeof(float));
		}

		public Vector4(Vector4 v)
		{
			this.x = v.x;
			this.y = v.y;
			this.z = v.z;
			this.w = v.w;
		}

		public Vector4(float a, float b, float c, float d)
		{
			this.x = a;
			this.y = b;
			this.z = c;
			this.w = d;
		}

		public override String ToString()
		{
			return DataType.convert ("vector4", this).ToString ();
		}

		public static UnityEngine.Vector4 Get(Vector4 v)
		{
			return new UnityEngine.Vector4 (v.x,v.y,v.z,v.w);
		}
	}

	/// <summary>
	/// Channels are bytes from 0 to 255, unlike the float channels of the engine's Color.
	/// </summary>
	[Serializable]
	public class Color : ISerializable
	{
		public byte r;
		public byte g;
		public byte b;
		public byte a;
	
		public Color(){}

		public Color(SerializationInfo si, StreamingContext sc)
		{
			r = (byte)si.GetValue("r", typeof(byte));
			g = (byte)si.GetValue("g", typeof(byte));
			b = (byte)si.GetValue("b", typeof(byte));
			a = (byte)si.GetValue("a", typeof(byte));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("r", r, typeof(byte));
			si.AddValue("g", g, typeof(byte));
			si.AddValue("b", b, typeof(byte));
			si.AddValue("a", a, typeof(byte));
		}

		public Color(Color c)
		{
			this.r = c.r; 
			this.g = c.g; 
			this.b = c.b; 
			this.a = c.a; 
		}

		/// <summary>
		/// With three channels given, alpha is left at 0.
		/// </summary>
		public Color(byte x, byte y, byte z)
		{
			this.r = x; 
			this.g = y; 
			this.b = z; 
			this.a = 0; 
		}

		public Color(byte x, byte y, byte z, byte w)
		{
			this.r = x; 
			this.g = y; 
			this.b = z; 
			this.a = w; 
		}

		public override String ToString()
		{
			return DataType.convert ("color", this).ToString ();
		}

		public static UnityEngine.Color Get(Color v)
		{
			// The bytes are scaled to the engine's 0 to 1 channels. For example, r = 255 gives 1f.
			return new UnityEngine.Color (v.r / 255f, v.g / 255f, v.b / 255f, v.a / 255f);
		}
	}

	/// <summary>
	/// Shares Color's bytes. It differs only in the type name given to DataType.convert and in
	/// building an engine Color32, which keeps the bytes unscaled.
	/// </summary>
	[Serializable]
	public class Color32 : Color, ISerializable
	{
		public Color32(){}

		public Color32(SerializationInfo si, StreamingContext sc)
		{
			r = (byte)si.GetValue("r", typeof(byte));
			g = (byte)si.GetValue("g", typeof(byte));
			b = (byte)si.GetValue("b", typeof(byte));
			a = (byte)si.GetValue("a", typeof(byte));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("r", r, typeof(byte));
			si.AddValue("g", g, typeof(byte));
			si.AddValue("b", b, typeof(byte));
			si.AddValue("a", a, typeof(byte));
		}

		public Color32(Color32 c)
		{
			this.r = c.r; 
			this.g = c.g; 
			this.b = c.b; 
			this.a = c.a; 
		}
		public Color32(byte x, byte y, byte z, byte w)
		{
			this.r = x; 
			this.g = y; 
			this.b = z; 
			this.a = w; 
		}

		public override String ToString()
		{
			return DataType.convert ("color32", this).ToString ();
		}

		public static UnityEngine.Color32 Get(Color32 v)
		{
			return new UnityEngine.Color32 (v.r,v.g,v.b,v.a);
		}
	}

	/// <summary>
	/// Stores x, y, z and w in the same order the engine quaternion's constructor takes them.
	/// </summary>
	[Serializable]
	public class Quaternion : Vector4, ISerializable
	{
		public Quaternion(){}

		public Quaternion(SerializationInfo si, StreamingContext sc)
		{
			x = (float)si.GetValue("x", typeof(float));
			y = (float)si.GetValue("y", typeof(float));
			z = (float)si.GetValue("z", typeof(float));
			w = (float)si.GetValue("w", typeof(float));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("x", x, typeof(float));
			si.AddValue("y", y, typeof(float));
			si.AddValue("z", z, typeof(float));
			si.AddValue("w", w, typeof(float));
		}

		public Quaternion(Quaternion v)
		{
			this.x = v.x;
			this.y = v.y;
			this.z = v.z;
			this.w = v.w;
		}

		public Quaternion(float a, float b, float c, float d)
		{
			this.x = a;
			this.y = b;
			this.z = c;
			this.w = d;
		}

		public override String ToString()
		{
			return DataType.convert ("quaternion", this).ToString ();
		}

		public static UnityEngine.Quaternion Get(Quaternion v)
		{
			return new UnityEngine.Quaternion (v.x,v.y,v.z,v.w);
		}
	}

	/// <summary>
	/// Reuses Vector4's fields: x and y are the position, z the width and w the height, as passed
	/// to the engine Rect constructor.
	/// </summary>
	[Serializable]
	public class Rect : Vector4
	{
		public Rect(){}

		public Rect(SerializationInfo si, StreamingContext sc)
		{
			x = (float)si.GetValue("x", typeof(float));
			y = (float)si.GetValue("y", typeof(float));
			z = (float)si.GetValue("z", typeof(float));
			w = (float)si.GetValue("w", typeof(float));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("x", x, typeof(float));
			si.AddValue("y", y, typeof(float));
			si.AddValue("z", z, typeof(float));
			si.AddValue("w", w, typeof(float));
		}

		public Rect(Rect v)
		{
			this.x = v.x;
			this.y = v.y;
			this.z = v.z;
			this.w = v.w;
		}
			
		public Rect(float a, float b, float c, float d)
		{
			this.x = a;
			this.y = b;
			this.z = c;
			this.w = d;
		}

		public override String ToString()
		{
			return DataType.convert ("rect", this).ToString ();
		}

		public static UnityEngine.Rect Get(Rect v)
		{
			return new UnityEngine.Rect (v.x,v.y,v.z,v.w);
		}
	}

	/// <summary>
	/// Remembers a Unity asset by its Resources path, type name, display name and instance id, not
	/// by holding the asset.
	/// </summary>
	[Serializable]
	public class Object : ISerializable
	{
		public string dataType;
		public string name;
		public string path;
		public int id;

		public Object(){}

		public Object(SerializationInfo si, StreamingContext sc)
		{
			dataType = (string)si.GetValue("dataType", typeof(string));
			name = (string)si.GetValue("name"    , typeof(string));			
			path = (string)si.GetValue("path"    , typeof(string));
			id = (int)si.GetValue("id"    , typeof(int));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("dataType", dataType, typeof(string));
			si.AddValue("name"    , name    , typeof(string));			
			si.AddValue("path"    , path    , typeof(string));
			si.AddValue("id"      , id      , typeof(int));
		}

		public Object(Object o)
		{
			this.dataType = o.dataType;
			this.name = o.name;
			this.path = o.path;
			this.id = o.id;
		}

		/// <summary>
		/// Keeps the part of path after the last folder named resources, matched
		/// case-insensitively, without the extension. For example
		/// "Assets/Resources/Prefabs/Tree.prefab" splits into Assets, Resources, Prefabs and Tree;
		/// the loop stops at Resources, so path becomes "Prefabs/Tree". With no resources folder
		/// the whole path is kept, as for "Prefabs/Tree" passed by isValid.
		/// </summary>
		public Object(string path, string dataType, UnityEngine.Object obj)
		{
			this.path = string.Empty;
			// Split('.')[0] keeps only the text before the first dot anywhere in the path.
			string[] segments = path.Split('.')[0].Split('/');
			int i;
			// The search starts at the second-last segment, so the file name itself is never taken
			// as the resources folder.
			for (i = segments.Length - 2; i >= 0; i--)
				if (segments [i].ToLower().Equals("resources"))
					break;
			i++;
			for (; i < segments.Length; i++) {
				this.path += segments [i] + "/";
			}
			// Drops the trailing slash left by the loop; a single segment such as "Tree" gives
			// "Tree".
			this.path = this.path.Substring(0,this.path.Length-1);	
			this.dataType = dataType.ToLower();

			// When the loaded object has no name, the last path segment is used, which is the file
			// name without its extension.
			if(string.IsNullOrEmpty(obj.name))
			{
				this.name = segments[segments.Length-1];
			}
			else
			{
				this.name = obj.name;
			}

			this.id = obj.GetInstanceID();
		}

		public static UnityEngine.Object Get(Object o)
		{
			// The asset is loaded again from its path under Resources; a miss gives null.
			return UnityEngine.Resources.Load(o.path);
		}

		/// <summary>
		/// parm is matched case-insensitively after trimming and must be "name"; value is a path
		/// under Resources. Any other parm throws ArgumentException, and a missing asset gives null.
		/// </summary>
		public static object isValid(string dataType, string parm, string value)
		{
			object rv = null;

			switch(parm.ToLower().Trim())
			{
				case "name":
					{
						// The trimmed value is both loaded and stored, so it must already be a
						// path relative to a Resources folder.
						UnityEngine.Object o = UnityEngine.Resources.Load(value.Trim());
						if (o != null)
							rv = new Object (value.Trim(), dataType, o);
					}break;

				default: throw new ArgumentException();
			}

			return rv;
		}

		/// <summary>
		/// Types are compared exactly, so a type derived from a listed one, but not itself listed,
		/// falls to the last branch and gives false with an empty string. Vectors, rects and colors
		/// use the engine's own ToString.
		/// </summary>
		public static bool ToString(object value, out string s)
		{
			if(value.GetType()==typeof(UnityEngine.Vector2))
			{
				s = ((UnityEngine.Vector2)value).ToString();
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Vector3))
			{
				s = ((UnityEngine.Vector3)value).ToString();
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Vector4))
			{
				s = ((UnityEngine.Vector4)value).ToString();
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Quaternion))
			{
				s = ((UnityEngine.Quaternion)value).ToString();
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Rect))
			{
				s = ((UnityEngine.Rect)value).ToString();
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Color))
			{
				s = ((UnityEngine.Color)value).ToString();
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Color32))
			{
				s = ((UnityEngine.Color32)value).ToString();
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.GameObject))
			{
				// Untagged objects are written by name and tagged ones by tag, so a tagged Player
				// object gives {TAG:Player}.
				if(( (UnityEngine.GameObject)value).tag=="Untagged")
				{
					s = "{NAME:" + ((UnityEngine.GameObject)value).name + "}";
				}
				else
				{
					s = "{TAG:" + ((UnityEngine.GameObject)value).tag + "}";
				}
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Object))
			{
				s = "{NAME:" + ((UnityEngine.Object)value).name + "}";
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Sprite))
			{
				s = "{NAME:" + ((UnityEngine.Object)value).name + "}";
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.AudioClip))
			{
				s = "{NAME:" + ((UnityEngine.Object)value).name + "}";
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Texture2D))
			{
				s = "{NAME:" + ((UnityEngine.Object)value).name + "}";
				return true;
			}
			else if(value.GetType()==typeof(UnityEngine.Material))
			{
				s = "{NAME:" + ((UnityEngine.Object)value).name + "}";
				return true;
			}
			else 
			{
				s = string.Empty;
				return false;
			}
		}
	}

	/// <summary>
	/// Adds a tag. isValid sets either path or tag, and Get chooses its search by whether tag is
	/// empty.
	/// </summary>
	[Serializable]
	public class GameObject : Object, ISerializable
	{
		public string tag;
		public GameObject(){}

		public GameObject(SerializationInfo si, StreamingContext sc)
		{
			dataType = (string)si.GetValue("dataType", typeof(string));
			name = (string)si.GetValue("name"    , typeof(string));			
			path = (string)si.GetValue("path"    , typeof(string));
			id = (int)si.GetValue("id"    , typeof(int));

			tag = (string)si.GetValue("tag"    , typeof(string));
		}

		public void GetObjectData(SerializationInfo si, StreamingContext sc )
		{
			si.AddValue("dataType", dataType, typeof(string));
			si.AddValue("name"    , name    , typeof(string));			
			si.AddValue("path"    , path    , typeof(string));
			si.AddValue("id"      , id      , typeof(int));

			si.AddValue("tag"     , tag     , typeof(string));
		}

		public GameObject(GameObject o)
		{
			this.dataType = o.dataType;
			this.name = o.name;
			this.path = o.path;
			this.id = o.id;

			this.tag = o.tag;
		}

		/// <summary>
		/// Callers pass either a scene name with an empty tag or an empty path with a tag.
		/// </summary>
		public GameObject(string path, string tag, UnityEngine.GameObject obj)
		{
			this.path = path;
			this.dataType = "gameobject";
			this.name = obj.name;
			this.tag = tag;
			this.id = obj.GetInstanceID();
		}

		public static UnityEngine.GameObject Get(GameObject o)
		{
			UnityEngine.GameObject g =null;

			// Find takes the stored name or hierarchy path. With a tag, FindGameObjectWithTag
			// returns one object carrying that tag, which need not be the object first stored when
			// several share the tag.
			if(string.IsNullOrEmpty(o.tag))
				g = UnityEngine.GameObject.Find(o.path)   ;
			else
				g = UnityEngine.GameObject.FindGameObjectWithTag(o.tag);

			return g;
		}

		/// <summary>
		/// parm is matched case-insensitively after trimming and must be "name" or "tag". Any other
		/// value throws ArgumentException, and an object that is not found gives null.
		/// </summary>
		public static object isValid(string parm, string value)
		{
			object rv;

			try
			{
				rv = null;

				// The trimmed value goes into path for name and into tag for tag, which is what
				// Get later dispatches on.
				switch(parm.ToLower().Trim())
				{
					case "name":
						{
							UnityEngine.GameObject o = UnityEngine.GameObject.Find(value.Trim());
							if (o != null)
								rv = new GameObject (value.Trim(),string.Empty,o);
						}break;
	
					case "tag":
						{
							UnityEngine.GameObject o = UnityEngine.GameObject.FindGameObjectWithTag(value.Trim());
							if (o != null)
								rv = new GameObject (string.Empty,value.Trim(),o);
						}break;
				
					default: throw new ArgumentException();
				}				
			}
			catch(Exception e)
			{
				throw e;
			}

			return rv;
		}
	}
}
