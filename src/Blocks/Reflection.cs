/*
 * Fills Net.NetWrapper.messageHandlers from attributes so each opcode maps to a static handler
 * method, and logs how long the scan took.
 */
using System;
using System.Linq;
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
            // In the Unity build the game's scripts share this assembly; here they are the assemblies
            // that reference it.
            Type[] typeArray = AppDomain.CurrentDomain.GetAssemblies().Where(a => a == typeof(Reflection).Assembly
                || a.GetReferencedAssemblies().Any(r => r.Name == typeof(Reflection).Assembly.GetName().Name)).SelectMany(a => a.GetTypes()).ToArray();
            // Only types carrying MessageReceiverAttribute, inherited ones included, are scanned,
            // and within them only non-public static methods carrying MessageHandleAttribute.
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
                        // Each attribute on a method registers it under that opcode; assignment
                        // overwrites, so a later handler for the same opcode replaces an earlier
                        // one, and a method whose signature does not fit NetResponseHandler makes
                        // CreateDelegate throw.
                        Net.NetWrapper.messageHandlers[((MessageHandleAttribute)handlerDeclarations[i]).opcode] = (Net.NetResponseHandler)method.CreateDelegate(typeof(Net.NetResponseHandler));
                    }
                }
            }

            float timeCost = Time.realtimeSinceStartup - timer;
            Debug.Log("RegistHandles use :" + timeCost + "s");
        }
    }
}
