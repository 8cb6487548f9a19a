using Blocks.Core;
using UnityEngine;

/// <summary>
/// The ObjectEjector members only Lua has (registered by BlocksCoreObjectEjectorWrap).
/// </summary>
public static partial class LuaExtension
{
    public static void LuaEjectSetWeights(this ObjectEjector ejector, int[] weights)
    {
        ejector.weights = weights;
    }

    /// <summary>
    /// number copies, each of a sample picked at random by weight, thrown out from origin dis ± rand
    /// away (at most limitLongestP when it is above 0) within angle degrees around up.
    /// </summary>
    public static void LuaEjectByNum(this ObjectEjector ejector, float dis, float rand, float angle, GameObject origin, float limitLongestP, int number, int max)
    {
        ejector.EjectSpread(ejector.CountsByNum(number), origin.transform.position, dis, rand, angle, limitLongestP, max);
    }

    /// <summary>
    /// number copies picked by weight, thrown from origin to target (at most limitLongestP away
    /// from origin when it is above 0).
    /// </summary>
    public static void LuaEjectByNum(this ObjectEjector ejector, GameObject origin, GameObject target, float limitLongestP, int number, int max)
    {
        ejector.EjectToward(ejector.CountsByNum(number), origin.transform.position, target.transform.position, limitLongestP, max);
    }

    /// <summary>
    /// As LuaEjectByNum, but amount copies are shared among the samples in proportion to their
    /// weights instead of picked at random.
    /// </summary>
    public static void LuaEjectByAmount(this ObjectEjector ejector, float dis, float rand, float angle, GameObject origin, int amount, float limitLongestP, int max)
    {
        ejector.EjectSpread(ejector.CountsByAmount(amount), origin.transform.position, dis, rand, angle, limitLongestP, max);
    }

    public static void LuaEjectByAmount(this ObjectEjector ejector, GameObject origin, GameObject target, int amount, float limitLongestP, int max)
    {
        ejector.EjectToward(ejector.CountsByAmount(amount), origin.transform.position, target.transform.position, limitLongestP, max);
    }

    public static void LuaCollect(this ObjectEjector ejector, GameObject go, float dis, float duration)
    {
        ejector.Collect(go, dis, duration);
    }

    public static void LuaCollectFixation(this ObjectEjector ejector, GameObject go, float dis, GameObject fixation, float duration)
    {
        ejector.CollectFixation(go, dis, fixation, duration);
    }

    public static void LuaCollectArea(this ObjectEjector ejector, GameObject go, float dis, GameObject area, float duration)
    {
        ejector.CollectArea(go, dis, area, duration);
    }

    public static void LuaCollectExculde(this ObjectEjector ejector, GameObject go, float dis, GameObject exclude, float duration)
    {
        ejector.CollectExclude(go, dis, exclude, duration);
    }
}
