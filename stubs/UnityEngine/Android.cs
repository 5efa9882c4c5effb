// Stand-in for the Android device SDK that Unity reaches through AndroidJavaClass and AndroidJavaObject:
// it prints each call with its arguments, returns defaults, and calls nothing back.
using System;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        readonly string m_name;

        public AndroidJavaObject(string className, params object[] args)
        {
            m_name = className;
        }

        /// <summary>
        /// Only logs; Unity's AndroidJavaObject.Call invokes the Java method through JNI.
        /// </summary>
        public void Call(string methodName, params object[] args)
        {
            Debug.Log("[Android] " + m_name + "." + methodName + "(" + string.Join(", ", args) + ")");
        }

        public T GetStatic<T>(string fieldName)
        {
            Debug.Log("[Android] get " + m_name + "." + fieldName);
            return typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject(m_name + "." + fieldName) : default(T);
        }

        public void SetStatic<T>(string fieldName, T val)
        {
            Debug.Log("[Android] set " + m_name + "." + fieldName + " = " + val);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }
}
