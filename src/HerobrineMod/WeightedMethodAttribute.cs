/*
 * Builds a weighted random pool of methods from one type and runs them. Initialize collects the
 * type's own methods that carry WeightedMethodAttribute. WeightedList.Run picks one by weight,
 * invokes it, and draws again from the remaining methods whenever a pick returns false. Add fills
 * the methods, weights and index records together, as parallel lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Alnolin.HerobrineMod;

[AttributeUsage(AttributeTargets.Method)]
public class WeightedMethodAttribute : Attribute
{
    public WeightedMethodAttribute(int weight)
    {
        Weight = weight;
    }

    public int Weight { get; private set; }

    public static WeightedList Initialize(Type type)
    {
        var list = new WeightedList();

        // DeclaredOnly leaves out inherited methods, so only the type's own public, non-public,
        // static and instance methods are checked.
        var declaredMethods = type.GetMethods(BindingFlags.Public |
                            BindingFlags.NonPublic |
                            BindingFlags.Static |
                            BindingFlags.Instance |
                            BindingFlags.DeclaredOnly);

        foreach (MethodInfo method in declaredMethods)
        {
            var weightAttr = method.GetCustomAttribute<WeightedMethodAttribute>(false);
            if (weightAttr != null)
            {
                list.Add(method, weightAttr.Weight);
            }
        }
        return list;
    }
}
public class WeightedList
{
    private List<MethodInfo> m_Methods = new();
    private List<int> m_Weights = new();

    private List<WeightedInfo> m_Infos = new();
    private List<WeightedInfo> m_Temp = new();
    public void Clear()
    {
        m_Methods.Clear();
        m_Weights.Clear();
        m_Infos.Clear();
    }
    public void Add(MethodInfo method, int weight)
    {
        m_Methods.Add(method);
        m_Weights.Add(weight);
        // index records the method's position in m_Methods, so each record still finds its method
        // after other records are removed from a working copy.
        m_Infos.Add(new WeightedInfo() { weight = weight, index = m_Weights.Count - 1 });
    }
    public int Get(List<WeightedInfo> weights)
    {
        if (weights.Count == 0)
            return -1;

        // For example, weights 1 and 3 sum to 4: rnd 0 picks the first and 1–3 the second, since
        // the int Random.Range excludes 4. If every weight is zero, -1 is returned.
        var sumOfWeights = weights.Sum(a => a.weight);
        var rnd = UnityEngine.Random.Range(0, sumOfWeights);

        var sum = 0;
        for (int i = 0; i < weights.Count; i++)
        {
            sum += weights[i].weight;
            if (rnd < sum)
                return i;
        }
        return -1;
    }
    public object Run()
    {
        return Run(null, null);
    }
    public object Run(object obj)
    {
        return Run(obj, null);
    }
    public object Run(object obj, params object[] args)
    {
        // Works on a copy, so methods removed during one run are still available to the next.
        m_Temp.Clear();
        m_Temp.AddRange(m_Infos);

        while (true)
        {
            var index = Get(m_Temp);
            if (index < 0)
                return null;

            var method = m_Methods[m_Temp[index].index];
            Log.Info(" --- Running Weighted Method: " + method.Name);

            // obj is the target for instance methods and ignored for static ones; args must match
            // the method's parameters.
            var result = method.Invoke(obj, args);
            // A true result, or any non-bool result including null, ends the run. A false result
            // drops that method and draws again; once none remain, Get returns -1 and Run returns
            // null.
            if (result != null && result is bool validResult)
            {
                if (validResult)
                    return result;
                else
                {
                    m_Temp.RemoveAt(index);
                    continue;
                }
            }
            else return result;
        }
    }
}
/// <summary>
/// A method's weight and its index in WeightedList's method list.
/// </summary>
public struct WeightedInfo
{
    public int weight;
    public int index;
}
