/*
 * Tracks a tree of typed objects with named, timestamped properties and reports additions,
 * deletions and property changes to a set of notification sinks. ControlledObject keeps its
 * properties as ControlledObjectProperty entries and its children by id. Each set can pass up the
 * parent chain through OnUpdateChildProperty, and with notify it also goes to
 * ControlCenter.Instance. ControlCenter is a singleton that indexes objects by type, then id; its
 * public mutators update that index and dispatch a task to one pool, while SetObjectProperty
 * either sends changes to each sink at once or queues them as ControlledObjectSet entries until
 * the sink's interval has passed. Instance stays null until Start runs, and Stop empties the
 * state, which a later Start rebuilds.
 */
using System;
using System.Collections;


namespace Welrano.Net.Control
{
	/// <summary>
	/// One property change as handed to a sink: the object's type and id, the property name and
	/// value, and the property's timestamp in DateTime ticks.
	/// </summary>
	public class ControlledObjectSet
	{
		string _type;
		string _id;
		string _propName;
		object _propValue;
		long   _lastModifiedTime;
		
		public string Type
		{
			get 
			{
				return _type;
			}
			set 
			{
				_type = value;
			}
		}
		
		public string ID
		{
			get 
			{
				return _id;
			}
			set 
			{
				_id = value;
			}
		}
		
		public string PropertyName
		{
			get 
			{
				return _propName;
			}
			set 
			{
				_propName = value;
			}
		}
		
		public object PropertyValue
		{
			get 
			{
				return _propValue;
			}
			set 
			{
				_propValue = value;
			}
		}

		public long LastModifiedTime
		{
			get 
			{
				return _lastModifiedTime;
			}
			set 
			{
				_lastModifiedTime = value;
			}
		}
	}
	
	/// <summary>
	/// A named value stamped with DateTime.Now.Ticks when it is built and again on every Value set;
	/// the LastModifiedTime setter can override the stamp.
	/// </summary>
	public class ControlledObjectProperty
	{
		string _name;
		object _value;
		long _lastModifiedTime = 
			DateTime.Now.Ticks;
		
		public ControlledObjectProperty(string name, object value)
		{
			_name  = name;
			_value = value;
		}
		
		public string Name
		{
			get 
			{
				return _name;
			}
		}
		
		public object Value
		{
			get 
			{
				return _value;
			}
			set 
			{
				_value = value;

				// The stamp is renewed on every set, even when the new value equals the old one.
				_lastModifiedTime = DateTime.Now.Ticks;
			}
		}

		public long LastModifiedTime
		{
			get 
			{
				return _lastModifiedTime;
			}
			set 
			{
				_lastModifiedTime = value;
			}
		}
	}
	
	public class ControlledObject
	{
		
		string     _type;
		ControlledObject _parent;
		/// <summary>
		/// A fresh Guid string per instance; ControlCenter files the object under Type and then
		/// this id.
		/// </summary>
		string     _id     = Guid.NewGuid().ToString();
		Hashtable  _properties= new Hashtable();
		Hashtable  _children = new Hashtable();
		
		public ControlledObject(string type)
		{
			_type = type;
		}
		
		public ControlledObjectProperty GetPropertyObject(string name)
		{
			// Returns null for an unknown name; SetObjectProperty reads LastModifiedTime from the
			// result, so it relies on the property already existing.
			return _properties[name] as ControlledObjectProperty;
		}
		
		public object GetProperty(string name)
		{
			// Null comes back both for a missing name and for a stored null; GetPropertyObject
			// tells the two apart.
			object value = null;
			ControlledObjectProperty propObj = 
				_properties[name] as ControlledObjectProperty;
			if (propObj != null)
			{
				value = propObj.Value;
			}
			return value;
		}
		
		public void SetProperty(string name, object value)
		{
			// This overload never calls the control center, but the change still travels to the
			// parent.
			SetProperty(name, value, false);
		}
		
		public void SetProperty(string name, object value, bool notify)
		{
			ControlledObjectProperty propObj = 
				_properties[name] as ControlledObjectProperty;
			// The first set creates the entry with its creation stamp; later sets go through the
			// Value setter, which renews it.
			if (propObj == null)
			{
				propObj = new ControlledObjectProperty(name, value);
				_properties[name] = propObj;
			}
			else
			{
				propObj.Value = value;
			}
			if (notify)
			{
				// Goes through the singleton, so Start must have run, and the task is only
				// dispatched if this object was registered with AddControlledObject.
				ControlCenter.Instance.NotifySetControlledObjectProperty(this._type,
					     this._id, name, value);	
			}
			if (this._parent != null)
			{
				// The parent receives this object's id but not its type.
				this._parent.OnUpdateChildProperty(this._id, name, value);
			}
		}
		
		/// <summary>
		/// The child is linked only into this object's _children; GetObject finds it only after
		/// AddControlledObject is called on it as well.
		/// </summary>
		public ControlledObject CreateChild(string type)
		{
			ControlledObject child = new ControlledObject(type);
			child._parent = this;
			_children[child.ID] = child;
			return child;
		}
		
		/// <summary>
		/// The base version only forwards to its own parent, so the change climbs to the root
		/// unchanged; an override that does not forward stops it there.
		/// </summary>
		public virtual void OnUpdateChildProperty(
			string id, string name, object value)
		{
			if (this._parent != null)
			{
				this._parent.OnUpdateChildProperty(id, name, value);
			}
		}
		
		public string Type
		{
			get 
			{
				return _type;
			}
		}
		
		public string ID
		{
			get 
			{
				return _id;
			}
		}
		
		public ControlledObject Parent
		{
			get 
			{
				return _parent;
			}
		}
		
		public Hashtable Children
		{
			get 
			{
				return _children;
			}
		}
	}
	
	public class ControlCenter
	{
		
		ControlledObject _appControlledObject;
		
		/// <summary>
		/// 1st key-type, 2nd key-id, value-(ControlledObject).
		/// </summary>
		Hashtable _objectInfo = new Hashtable();
		/// <summary>
		/// Threadpool for running control-center-related tasks.
		/// </summary>
		ThreadPool _ccTasks = new ThreadPool(1, 1);
		/// <summary>
		/// CCNSink Types to be sent a notification.
		/// </summary>
		IControlCenterNotificationSink[] _arrCCNSinks = 
			ControlCenterNotificationSinkFactory.GetActiveCCNSinks();
		/// <summary>
		/// key-CCNSink, value-ArrayList(ControlledObjectSet)
		/// </summary>
		Hashtable _CCNSinkControlledObjectSet = new Hashtable();

		// singleton
		private ControlCenter()
		{}
		
		/// <summary>
		/// The per-type table is created on first use; adding an object whose id is already present
		/// replaces the earlier entry.
		/// </summary>
		public void AddControlledObject(ControlledObject cobj)
		{
			Hashtable idList = _objectInfo[cobj.Type] as Hashtable;
			if (idList == null)
			{
				idList = new Hashtable();
				_objectInfo[cobj.Type] = idList;
			}
			idList[cobj.ID] = cobj;

			AddControlledObjectTask aotask = 
				new AddControlledObjectTask(null, cobj);
			_ccTasks.Dispatch(aotask);
		}
		
		/// <summary>
		/// An unknown type does nothing and dispatches no task, but an unknown id within a known
		/// type still dispatches the delete task.
		/// </summary>
		public void DeleteControlledObject(string type, string id)
		{
			Hashtable idList = _objectInfo[type] as Hashtable;
			if (idList != null)
			{
				idList.Remove(id);
				DeleteControlledObjectTask dotask = 
					new DeleteControlledObjectTask(type, id);
				_ccTasks.Dispatch(dotask);
			}
		}
		
		public void SetControlledObjectProperty(
			string type, string id, string name, object value)
		{
			ControlledObject obj = GetObject(type, id);
			if (obj != null)
			{
				// The two-argument overload passes notify as false, so the object does not call
				// NotifySetControlledObjectProperty and a second task for the same change is never
				// queued.
				obj.SetProperty(name, value);
				SetControlledObjectPropertyTask sopTask = 
					new SetControlledObjectPropertyTask(
					type, id, name, value);
				_ccTasks.Dispatch(sopTask);
			}
		}
		
		/// <summary>
		/// Unlike SetControlledObjectProperty, this stores nothing and only dispatches the task, so
		/// it expects the value to be on the object already.
		/// </summary>
		public void NotifySetControlledObjectProperty(
			string type, string id, string name, object value)
		{
			ControlledObject obj = GetObject(type, id);
			if (obj != null)
			{
				SetControlledObjectPropertyTask sopTask = 
					new SetControlledObjectPropertyTask(
					type, id, name, value);
				_ccTasks.Dispatch(sopTask);
			}
		}
		
		public object GetObjectProperty(string type, string id, string name)
		{
			object retVal = null;
			ControlledObject obj = GetObject(type, id);
			if (obj != null)
			{
				retVal = obj.GetProperty(name);
			}
			return retVal;
		}
		
		/// <summary>
		/// Returns null when either the type or the id is unknown.
		/// </summary>
		public ControlledObject GetObject(
			string type, string id)
		{
			ControlledObject obj = null;
			
			Hashtable idList = _objectInfo[type] as Hashtable;
			if (idList != null)
			{
				obj = idList[id] as ControlledObject;
			}
			
			return obj;
		}

		public Hashtable GetObjects(string type)
		{
			// Returns the live inner table, or null for an unknown type.
			return _objectInfo[type] as Hashtable;
		}
		
		public void Wait()
		{
			WaitControlCenterTask wtask = 
				new WaitControlCenterTask(null, null);
			_ccTasks.Dispatch(wtask);
			// Dispatches a WaitControlCenterTask to the same pool as the add, delete and set
			// tasks, then blocks on its Wait with -1.
			wtask.Wait(-1);
		}

		/// <summary>
		/// Recreates each member that StopInternal nulled, so the same instance can start again
		/// after a stop; the field initializers cover the first start.
		/// </summary>
		internal void StartInternal()
		{
			if (_ccTasks == null)
			{
				_ccTasks = new ThreadPool(1, 1);
			}
			if (_objectInfo == null)
			{
				_objectInfo = new Hashtable();
			}
			if (_arrCCNSinks == null)
			{
				_arrCCNSinks = 
					ControlCenterNotificationSinkFactory.GetActiveCCNSinks();
			}
			if (_CCNSinkControlledObjectSet == null)
			{
				_CCNSinkControlledObjectSet = new Hashtable();
			}
			
			// Add the app-object
			if (_appControlledObject == null)
			{
				_appControlledObject = new ControlledObject(AppDomain.CurrentDomain.FriendlyName);
				// The app object goes through the normal add path, so it is indexed and an add
				// task is dispatched for it.
				AddControlledObject(this._appControlledObject);
			}
		}
		
		/// <summary>
		/// Until Start runs again, public methods that touch _objectInfo or _ccTasks hit null
		/// members.
		/// </summary>
		internal void StopInternal()
		{
			if (_ccTasks != null)
			{
				_ccTasks.Close();
				_ccTasks = null;
			}
			if (_objectInfo != null)
			{
				_objectInfo.Clear();
				_objectInfo = null;
			}
			_arrCCNSinks = null;
			if (_CCNSinkControlledObjectSet != null)
			{
				_CCNSinkControlledObjectSet.Clear();
				_CCNSinkControlledObjectSet = null;
			}
			
			_appControlledObject = null;
		}
		
		internal void AddObject(ControlledObject cobj)
		{
			if (_arrCCNSinks != null)
			{
				int len = _arrCCNSinks.Length;
				for (int i = 0; i < len; i++)
				{
					IControlCenterNotificationSink cc = _arrCCNSinks[i];
					// Each sink gets the object's type and id along with its parent's type and id,
					// which are null for a root object.
					cc.OnControlledObjectAdd(cobj.Type, cobj.ID, 
						(cobj.Parent != null ? cobj.Parent.Type : null),
						(cobj.Parent != null ? cobj.Parent.ID : null));
				}
			}
		}

		internal void DeleteObject(string type, string id)
		{
			if (_arrCCNSinks != null)
			{
				int len = _arrCCNSinks.Length;
				for (int i = 0; i < len; i++)
				{
					IControlCenterNotificationSink cc = _arrCCNSinks[i];
					cc.OnControlledObjectDelete(type, id);
				}
			}
		}

		/// <summary>
		/// Throttles changes per sink. For example, with a NotificationInterval of 500 and a last
		/// update 200 ms ago, the change is queued; a later change 600 ms after the last update is
		/// merged into that queue, and the whole list is sent before LastUpdateTime moves on.
		/// </summary>
		internal void SetObjectProperty(string type, string id, string name,
			object value)
		{
			ControlledObject obj = GetObject(type, id);
			if (obj != null)
			{
				if (_arrCCNSinks != null)
				{
					int len = _arrCCNSinks.Length;
					for (int i = 0; i < len; i++)
					{
						IControlCenterNotificationSink cc = _arrCCNSinks[i];
						// Read again for each sink; ticks divided by TicksPerMillisecond give
						// milliseconds, so 3,000,000 ticks is 300 ms.
						long now = 
							DateTime.Now.Ticks;
						
						// determine if send noup now or later
						bool due = ((now - cc.LastUpdateTime)/TimeSpan.TicksPerMillisecond) 
							>= cc.NotificationInterval;

						// A change that makes a queued batch due is merged into it
						// first, so that it goes out with the batch
						if (!due || _CCNSinkControlledObjectSet[cc] != null)
						{
							ControlledObjectSet cos = 
								new ControlledObjectSet();
							cos.Type              = type;
							cos.ID                = id;
							cos.PropertyName      = name;
							cos.PropertyValue     = value;
							// Holds up when the value arrived through SetControlledObjectProperty,
							// which stores it on the object before dispatching.
							cos.LastModifiedTime  = 
								obj.GetPropertyObject(name).LastModifiedTime;
						
							ArrayList al = 
								_CCNSinkControlledObjectSet[cc] as ArrayList;
							if (al == null)
							{
								al = new ArrayList();
								_CCNSinkControlledObjectSet[cc] = al;
							}
							
							// Each list holds at most one entry per type, id and name; a replaced
							// entry keeps its place in the list.
							bool replaced = false;
							foreach(ControlledObjectSet aCos in al)
							{
								// Type, id and property name compare exactly, as the object keeps
								// "Timeout" and "timeout" apart. The older LastModifiedTime is kept.
								if (aCos.Type == type && aCos.ID == id &&
									string.Compare(aCos.PropertyName, name, false) == 0)
								{
									aCos.PropertyValue = value;
									replaced = true;
									break;
								}
							}
							
							if (!replaced)
							{
								al.Add(cos);
							}
						}

						if (due)
						{
							// Send notify now
							ArrayList al = 
								_CCNSinkControlledObjectSet[cc] as ArrayList;
							if (al != null)
							{
								cc.OnControlledObjectSetProperty(
									al.ToArray(typeof(ControlledObjectSet)) 
										as ControlledObjectSet[]);
								al.Clear();
								// Removing the key lets the next change that is not due start a
								// new list.
								_CCNSinkControlledObjectSet.Remove(cc);
							}
							else
							{
								// Nothing is queued, so only this change is sent, as a one-element
								// array.
								ControlledObjectSet cos = 
									new ControlledObjectSet();
								cos.Type              = type;
								cos.ID                = id;
								cos.PropertyName      = name;
								cos.PropertyValue     = value;
								cos.LastModifiedTime  = 
									obj.GetPropertyObject(name).LastModifiedTime;
								ControlledObjectSet[] cosArr = 
									new ControlledObjectSet[1];
								cosArr[0] = cos;
								cc.OnControlledObjectSetProperty(cosArr);
							}
							
							// Only a send moves LastUpdateTime; queued entries leave only with a
							// later change that is due for the same sink.
							cc.LastUpdateTime = now;
						}
					}
				}
			}
		}
		
		public static void Start()
		{
			// The singleton is made on the first call; later calls only refill null members, so
			// the app object is not made again.
			if (_cc == null)
			{
				_cc = new ControlCenter();
			}
			_cc.StartInternal();
		}

		public static void Stop()
		{
			// _cc is kept, so Instance stays non-null but empty after a stop.
			if (_cc != null)
			{
				_cc.StopInternal();
			}
		}

		public ControlledObject AppControlledObject
		{
			get 
			{
				return _appControlledObject;
			}
		}

		public static ControlCenter Instance
		{
			get 
			{
				return _cc;
			}
		}

		static ControlCenter _cc;
	}
}
