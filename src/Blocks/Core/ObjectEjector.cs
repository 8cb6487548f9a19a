using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Blocks.Core
{
    /// <summary>
    /// Throws copies of sample objects out from an origin and flies them back to a target when they
    /// are collected (coins out of a chest and into the counter). Copies are pooled per sample:
    /// objPools[i] holds the idle copies of samples[i], objActives[i] those out, and objHeaps maps
    /// each sample to its idle list. A sample given to Eject that is not in samples is added to it.
    /// A copy is made under its sample's parent and moves by tweens over the frames.
    /// </summary>
    public class ObjectEjector
    {
        /// <summary>
        /// Each ejected copy gets a random turn about z.
        /// </summary>
        public bool allowRotate;
        public GameObject[] samples = new GameObject[0];
        /// <summary>
        /// Pick weights of the samples for the weighted ejects (LuaExtension): a sample without a
        /// weight weighs 1, one of 0 or less is never picked.
        /// </summary>
        public int[] weights;
        public List<GameObject>[] objPools = new List<GameObject>[0];
        public List<GameObject>[] objActives = new List<GameObject>[0];
        public Dictionary<GameObject, List<GameObject>> objHeaps = new Dictionary<GameObject, List<GameObject>>();
        /// <summary>
        /// The most copies of one sample out at once when Eject gets max -1; 0 or less: no limit.
        /// </summary>
        public int defaultMax;
        public float ejectDuration = 0.5f;
        public Ease ejectEase = Ease.OutQuad;
        private readonly Dictionary<GameObject, Tween> flights = new Dictionary<GameObject, Tween>();

        /// <summary>
        /// Throws number copies of sample out from origin, each to a random point within dis of it,
        /// while fewer than max (-1: defaultMax) copies of the sample are out.
        /// </summary>
        public void Eject(Vector3 origin, GameObject sample, float dis, int number = 1, int max = -1)
        {
            int i = Slot(sample);
            for (int n = 0; n < number; n++)
            {
                float angle = Random.Range(0f, 2 * Mathf.PI);
                var to = origin + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle)) * Random.Range(0f, dis);
                if (!Out(i, origin, to, max))
                    break;
            }
        }

        public void Eject(GameObject origin, GameObject sample, float dis, int number = 1, int max = -1)
        {
            Eject(origin.transform.position, sample, dis, number, max);
        }

        /// <summary>
        /// The copies out within dis of go fly to go over duration and go back to their pools.
        /// </summary>
        public void Collect(GameObject go, float dis, float duration = 1f)
        {
            Gather(go.transform.position, dis, go.transform, null, duration);
        }

        /// <summary>
        /// The copies out within dis of go fly to fixation (the place they are counted at).
        /// </summary>
        public void CollectFixation(GameObject go, float dis, GameObject fixation, float duration = 1f)
        {
            Gather(go.transform.position, dis, fixation.transform, null, duration);
        }

        /// <summary>
        /// The copies out within dis of area fly to go.
        /// </summary>
        public void CollectArea(GameObject go, float dis, GameObject area, float duration = 1f)
        {
            Gather(area.transform.position, dis, go.transform, null, duration);
        }

        /// <summary>
        /// As Collect, but the copies of the sample exclude stay out.
        /// </summary>
        public void CollectExclude(GameObject go, float dis, GameObject exclude, float duration = 1f)
        {
            Gather(go.transform.position, dis, go.transform, exclude, duration);
        }

        /// <summary>
        /// Stops every flight and destroys every copy, out, flying or pooled. Samples and weights stay.
        /// </summary>
        public void CleanUp()
        {
            var copies = new List<GameObject>(flights.Keys);
            foreach (var tween in flights.Values)
                tween.Kill();
            flights.Clear();
            foreach (var list in objPools)
                copies.AddRange(list ?? new List<GameObject>());
            foreach (var list in objActives)
                copies.AddRange(list ?? new List<GameObject>());
            foreach (var go in copies)
            {
                if (go != null)
                    Object.Destroy(go);
            }
            foreach (var list in objPools)
                list?.Clear();
            foreach (var list in objActives)
                list?.Clear();
        }

        /// <summary>
        /// How many copies of each sample number picks at random by weight give.
        /// </summary>
        internal int[] CountsByNum(int number)
        {
            Slot(null);
            var counts = new int[samples.Length];
            int total = 0;
            for (int i = 0; i < samples.Length; i++)
                total += Weight(i);
            for (int n = 0; n < number && total > 0; n++)
            {
                int r = Random.Range(0, total);
                int i = 0;
                while ((r -= Weight(i)) >= 0)
                    i++;
                counts[i]++;
            }
            return counts;
        }

        /// <summary>
        /// amount copies shared among the samples in proportion to their weights, the rest of the
        /// division going one each to the largest remainders (weights 1 and 3, amount 10: 3 and 7).
        /// </summary>
        internal int[] CountsByAmount(int amount)
        {
            Slot(null);
            var counts = new int[samples.Length];
            var rests = new long[samples.Length];
            long total = 0;
            for (int i = 0; i < samples.Length; i++)
                total += Weight(i);
            if (total <= 0 || amount <= 0)
                return counts;
            int left = amount;
            for (int i = 0; i < samples.Length; i++)
            {
                counts[i] = (int)((long)amount * Weight(i) / total);
                rests[i] = (long)amount * Weight(i) % total;
                left -= counts[i];
            }
            for (; left > 0; left--)
            {
                int best = 0;
                for (int i = 1; i < samples.Length; i++)
                {
                    if (rests[i] > rests[best])
                        best = i;
                }
                counts[best]++;
                rests[best] = -1;
            }
            return counts;
        }

        /// <summary>
        /// Throws counts[i] copies of each sample out from origin: each lands dis ± rand away (no
        /// farther than limit when limit > 0) in a direction within angle/2 degrees either side of up.
        /// </summary>
        internal void EjectSpread(int[] counts, Vector3 origin, float dis, float rand, float angle, float limit, int max)
        {
            for (int i = 0; i < counts.Length; i++)
            {
                for (int n = 0; n < counts[i]; n++)
                {
                    float a = Random.Range(-angle / 2, angle / 2) * Mathf.Deg2Rad;
                    float d = Mathf.Max(0, dis + Random.Range(-rand, rand));
                    if (limit > 0)
                        d = Mathf.Min(d, limit);
                    if (!Out(i, origin, origin + new Vector3(Mathf.Sin(a), Mathf.Cos(a)) * d, max))
                        break;
                }
            }
        }

        /// <summary>
        /// Throws counts[i] copies of each sample from origin to target, landing no farther than
        /// limit from origin when limit > 0.
        /// </summary>
        internal void EjectToward(int[] counts, Vector3 origin, Vector3 target, float limit, int max)
        {
            var way = target - origin;
            if (limit > 0 && way.magnitude > limit)
                target = origin + way.normalized * limit;
            for (int i = 0; i < counts.Length; i++)
            {
                for (int n = 0; n < counts[i]; n++)
                {
                    if (!Out(i, origin, target, max))
                        break;
                }
            }
        }

        private int Weight(int i)
        {
            if (samples[i] == null)
                return 0;
            return weights != null && i < weights.Length ? Math.Max(0, weights[i]) : 1;
        }

        /// <summary>
        /// The index of sample (added when new; null adds nothing), with a pool and an active list
        /// for every sample.
        /// </summary>
        private int Slot(GameObject sample)
        {
            samples = samples ?? new GameObject[0];
            int i = Array.IndexOf(samples, sample);
            if (i < 0 && !ReferenceEquals(sample, null))
            {
                Array.Resize(ref samples, samples.Length + 1);
                i = samples.Length - 1;
                samples[i] = sample;
            }
            objPools = Grow(objPools);
            objActives = Grow(objActives);
            for (int k = 0; k < samples.Length; k++)
            {
                if (!ReferenceEquals(samples[k], null))
                    objHeaps[samples[k]] = objPools[k];
            }
            return i;
        }

        private List<GameObject>[] Grow(List<GameObject>[] lists)
        {
            lists = lists ?? new List<GameObject>[0];
            if (lists.Length < samples.Length)
                Array.Resize(ref lists, samples.Length);
            for (int k = 0; k < lists.Length; k++)
                lists[k] = lists[k] ?? new List<GameObject>();
            return lists;
        }

        /// <summary>
        /// Takes a copy of samples[i] from its pool (or makes one) and throws it from origin to to;
        /// false when max copies of it are out already.
        /// </summary>
        private bool Out(int i, Vector3 origin, Vector3 to, int max)
        {
            if (max < 0)
                max = defaultMax;
            var actives = objActives[i];
            actives.RemoveAll(go => go == null);
            if (max > 0 && actives.Count >= max)
                return false;
            var pool = objPools[i];
            GameObject copy = null;
            while (copy == null && pool.Count > 0)
            {
                copy = pool[pool.Count - 1];
                pool.RemoveAt(pool.Count - 1);
            }
            if (copy == null)
                copy = Object.Instantiate(samples[i], samples[i].transform.parent);
            copy.SetActive(true);
            actives.Add(copy);
            copy.transform.position = origin;
            if (allowRotate)
                copy.transform.rotation = Quaternion.Euler(0, 0, Random.Range(0f, 360f));
            Fly(copy, to, ejectDuration, ejectEase, null);
            return true;
        }

        private void Gather(Vector3 center, float dis, Transform to, GameObject exclude, float duration)
        {
            Slot(null);
            for (int i = 0; i < samples.Length; i++)
            {
                if (exclude != null && samples[i] == exclude)
                    continue;
                var pool = objPools[i];
                foreach (var go in objActives[i].ToArray())
                {
                    if (go == null || Vector3.Distance(go.transform.position, center) > dis)
                        continue;
                    objActives[i].Remove(go);
                    Fly(go, to.position, duration, Ease.InQuad, () =>
                    {
                        go.SetActive(false);
                        pool.Add(go);
                    });
                }
            }
        }

        private void Fly(GameObject go, Vector3 to, float duration, Ease ease, Action arrived)
        {
            if (flights.TryGetValue(go, out var flight))
                flight.Kill();
            flights[go] = go.transform.DOMove(to, duration).SetEase(ease).OnComplete(() =>
            {
                flights.Remove(go);
                arrived?.Invoke();
            });
        }
    }
}
