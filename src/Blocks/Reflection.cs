using System;
using System.Reflection;
using UnityEngine;

namespace Blocks
{
    internal static class Reflection
    {
        /// <summary>
        /// 注入消息处理方法
        /// </summary>
        internal static void Inject()
        {
            float timer = Time.realtimeSinceStartup;
            Type[] typeArray = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in typeArray)
            {
                var typeDeclarations = type.GetCustomAttributes(typeof(MessageReceiverAttribute), true) as
                    MessageReceiverAttribute[];
                if (typeDeclarations.Length == 0)
                    continue;

                foreach (var method in type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
                {
                    var handlerDeclarations = method.GetCustomAttributes(typeof(MessageHandleAttribute), true);
                    if (handlerDeclarations.Length == 0)
                        continue;

                    for (int i = 0; i < handlerDeclarations.Length; i++)
                    {
                    }
                }
            }

            float timeCost = Time.realtimeSinceStartup - timer;
            Debug.Log("RegistHandles use :" + timeCost + "s");
        }
    }
}
