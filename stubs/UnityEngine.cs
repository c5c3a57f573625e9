// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): only what Safe Pouch and its start use. No renderer runs;
// objects, components and the transform tree live in memory, and a RectTransform's anchoredPosition is its top-left corner in its parent, y up.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
public class Object {
 public string name;bool _destroyed;
 public static implicit operator bool(Object o)=>o is not null&&!o._destroyed;
 /// <summary>
 /// Destruction takes effect at once in this stub, whereas Unity delays actual destruction until
 /// after the current update loop.
 /// </summary>
 public static void Destroy(Object obj){if(obj)obj.OnDestroyed();}
 protected virtual void OnDestroyed()=>_destroyed=true;
}
public sealed class GameObject:Object {
 readonly List<Component> _components=new();
 public Transform transform{get;}
 public GameObject(string name,params Type[] components){this.name=name;transform=Attach(Array.IndexOf(components,typeof(RectTransform))<0?new Transform():new RectTransform());}
 public T AddComponent<T>() where T:Component,new(){var c=Attach(new T());(c as MonoBehaviour)?.Send("Awake");return c;}
 public T GetComponent<T>() where T:Component=>(T)_components.Find(c=>c is T);
 /// <summary>
 /// A component without the method is skipped silently, whereas Unity's SendMessage by default logs
 /// an error when no component has it.
 /// </summary>
 public void SendMessage(string methodName){foreach(var c in _components.ToArray())(c as MonoBehaviour)?.Send(methodName);}
 T Attach<T>(T c) where T:Component{c.gameObject=this;c.name=name;_components.Add(c);return c;}
 protected override void OnDestroyed(){base.OnDestroyed();while(transform.childCount>0)Destroy(transform.GetChild(0).gameObject);foreach(var c in _components)Destroy(c);transform.SetParent(null,false);}
}
public class Component:Object {
 public GameObject gameObject{get;internal set;}
 public Transform transform=>gameObject.transform;
}
public class Behaviour:Component {public bool enabled=true;}
public class MonoBehaviour:Behaviour {
 internal void Send(string method)=>GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)?.Invoke(this,null);
 protected override void OnDestroyed(){base.OnDestroyed();Send("OnDestroy");}
}
public class Transform:Component {
 readonly List<Transform> _children=new();
 public Transform parent{get;private set;}
 public int childCount=>_children.Count;
 public Transform GetChild(int index)=>_children[index];
 public void SetParent(Transform p,bool worldPositionStays){parent?._children.Remove(this);parent=p;p?._children.Add(this);}
}
public sealed class RectTransform:Transform {public Vector2 anchoredPosition,sizeDelta;}
public struct Vector2 {
 public float x,y;
 public Vector2(float x,float y){this.x=x;this.y=y;}
 public override string ToString()=>$"({x:0.0}, {y:0.0})";
}
public struct Color {
 public float r,g,b,a;
 public Color(float r,float g,float b,float a){this.r=r;this.g=g;this.b=b;this.a=a;}
}
public sealed class Sprite:Object {}
}
namespace UnityEngine.UI {
public class Image:Behaviour {public Sprite sprite;public Color color;}
public class Text:Behaviour {public string text="";}
}
