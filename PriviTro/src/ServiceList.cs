/*
 * Keeps a list of services, each with a name and type that are upper-cased when set and optional
 * key/value data. Lookups upper-case the query name, so they ignore case. The add methods return
 * an existing match by name and type instead of adding a duplicate.
 */
using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro
{
	public class Service
	{
		private        string        _Name            ;
		[Newtonsoft.Json.JsonProperty("name")]
		public string UpperName {get {return _Name;} set {if (value != null) value=value.ToUpper(); _Name=value;}}

		
		[Newtonsoft.Json.JsonProperty("type")]
		public string Type      {get {return _Type ;} set {_Type  = value; if (_Type  != null) _Type  = _Type.ToUpper() ;}}
		private        string        _Type            ;
    	
	
		[Newtonsoft.Json.JsonIgnore]
		public ApiConnection Connection;
	
	
		[Newtonsoft.Json.JsonIgnore]
		public bool     IsApi;
		
		[Newtonsoft.Json.JsonProperty("data")]
		public JsonKeyValueList Data;


	    /// <summary>
	    /// Returns defaultValue when Data is null or has no entry for k.
	    /// </summary>
	    public string GetDataValue (string k, string defaultValue=null)
		{
		    if (Data==null) return defaultValue;
		    JsonKeyValue kv = Data.Find (k);
		    if (kv!=null) return kv.v;
			return defaultValue;
		}


	    public void SetDataValue (string k, string v)
		{
		    // Data is created on the first write, so a service read before any write yields
		    // defaults.
		    if (Data==null) Data = new JsonKeyValueList();
			Data.Set (k, v);
		}

		
		/// <summary>
		/// Only null or a name containing '/' or '@' is rejected; an empty string passes.
		/// </summary>
		public static bool IsValidServiceName (string serviceName)
		{
			if (serviceName==null) return false;
			if (-1 != serviceName.IndexOf ("/")) return false;
			if (-1 != serviceName.IndexOf ("@")) return false;
			return true;
		}

		
		public static void AssertIsValidServiceName (string serviceName)
		{
			Assert.IsNotNull    (serviceName,         "Name is null");
			Assert.AreEqual     (-1, serviceName.IndexOf ("/"), serviceName+" has a /");
			Assert.AreEqual     (-1, serviceName.IndexOf ("@"), serviceName+" has a @");
		}
	}

	
	public class ServiceList : List <Service>
	{
		/// <summary>
		/// oldName is compared unchanged against upper-case names, so only an upper-case oldName
		/// can match. With oldName "PC" and newName "LAPTOP", "PC-FILES" becomes "LAPTOP-FILES",
		/// while "PCX" is left alone because a dash must follow the prefix.
		/// </summary>
		public void ChangeDeviceName (string oldName, string newName)
		{
			for (int i=0; i< Count; i++)
			{
				if (this[i].UpperName == oldName || this[i].UpperName.StartsWith (oldName + "-"))
				{
					this[i].UpperName = newName + this[i].UpperName.Substring (oldName.Length);
				}
			}
		}

		
		private string ResolveName (string name)
		{
			name = name.ToUpper();
			return name;
		}

		
		public Service Find (string name, string type)
		{
            // type is nil     return service whatever it is
            // type is not nil return service of this type
            if (type == null) return FindByName (name);
            // A null name with a non-null type finds nothing.
            if  (name == null) return null;
		    name = ResolveName (name);
		    type = type.ToUpper();
			foreach (Service s in this)
			{
				if (s.UpperName==name)
				{
					if (s.Type == type) return s;
				}
			}
			return null;
		}

		
		public Service FindByName (string name)
		{
		    if (name == null) return null;
		    name = ResolveName (name);
			foreach (Service s in this)
			{
				if (s.UpperName == name) return s;
			}
			return null;
		}

		
		public int AddService (Service s)
		{
			Node.Log ("AddService "+s.UpperName+", type="+s.Type);

			// A service with the same name and type is never added twice: 1 means one was already
			// present, 0 means added.
			if (Find (s.UpperName, s.Type)!=null)
			{
				return 1;
			}

			Add (s);
			Node.Log ("AddedService "+s.UpperName+", type="+s.Type);
			return 0;
		}

		
		public Service AddLocalService (string name, string type)
		{
		    name = ResolveName (name);
			Node.Log ("AddLocalService "+name+", type="+type);
			Service service = Find (name, type);
			// An existing match is returned unchanged, whatever its IsApi flag.
			if (service!=null) return service;

			
			service = new Service();
			service.UpperName     = name;
			service.Type   = type;
			service.IsApi  = true;
			Add (service);
			Node.Log ("AddedLocalService "+service.UpperName+", type="+service.Type);
			return service;
		}


		public Service AddRemoteService (string name, string type)
		{
			Node.Log ("AddRemoteService "+name+", type="+type);
			// Find upper-cases the name, so lookup ignores case here too.
			Service service = Find (name, type);
			if (service!=null) return service;

			service = new Service();
			service.UpperName = name;
			service.Type      = type;
			service.IsApi     = false;
			Add (service);
			Node.Log ("AddedRemoteService "+service.UpperName+", type="+service.Type);
			return service;
		}
		
		
		public bool RemoveService	(string name)
		{
		    name = ResolveName (name);
			Service.AssertIsValidServiceName (name);
			name = name.ToUpper();
			// Only the first service with this name is removed, whatever its type.
			for (int i= 0; i< Count; i++)
			{
				if (this[i].UpperName==name)
				{
					RemoveAt (i);
					return true;
				}
			}
			return false;
		}
	}
}
