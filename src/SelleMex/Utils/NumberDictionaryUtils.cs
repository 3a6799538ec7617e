/*
 * Extension methods for dictionaries with int, long or float values. Increment adds to an entry or
 * creates it with the increment; Get reads with a fallback; Total sums the values that pass an
 * optional filter.
 */
using System;
using System.Collections.Generic;

namespace SelleMex.Utils {

public static class NumberDictionaryUtils
{
	public static void Increment<T>(this Dictionary<T, int> dict, T key, int inc){
		if(dict.ContainsKey (key)){
			// Unless checked arithmetic is enabled, an int overflow wraps around.
			dict[key] = dict[key] + inc; 
		}else{
			dict[key] = inc;
		}
	}

	public static void Increment<T>(this Dictionary<T, int> dict, Dictionary<T, int> dictInc){
		// A null dictInc does nothing; dict itself is not null-checked, so a null dict throws.
		if(dictInc != null){
			foreach(var pair in dictInc){
				Increment(dict, pair.Key, pair.Value);
			}
		}
	}

	public static void Increment<T>(this Dictionary<T, float> dict, T key, float inc){
		if (dict.ContainsKey (key)) {
			dict [key] = dict [key] + inc;
		} else {
			dict [key] = inc;
		}
	}

	public static int Get<T>(this Dictionary<T, int> dict, T key, int defaultVal){
		// A null dictionary returns defaultVal.
		if (dict != null) {		
			if (dict.ContainsKey (key)) {
				return dict [key];
			}
		}
		return defaultVal;
	}


	
	public static void Increment<T>(this Dictionary<T, long> dict, T key, long inc){
		if(dict.ContainsKey (key)){
			dict[key] = dict[key] + inc; 
		}else{
			dict[key] = inc;
		}
	}

	public static float Get<T>(this Dictionary<T, float> dict, T key, float defaultVal = 0f){
		if (dict != null) {		
			if (dict.ContainsKey (key)) {
				return dict [key];
			}
		}
		return defaultVal;
	}

	/// <summary>
	/// With {a:2, b:5} and filter v &gt; 3 the result is 5; a null dictionary gives 0.
	/// </summary>
	public static int Total<T>(this Dictionary<T, int> dict, Func<T, int, bool> whereFilter=null){
		int sum = 0;
		if (dict != null) {
			foreach (var pair in dict) {
				if (whereFilter == null || whereFilter(pair.Key, pair.Value)) {
					sum += pair.Value;
				}
			}
		}
		return sum;
	}

	public static float Total<T>(this Dictionary<T, float> dict, Func<T, float, bool> whereFilter=null){
		float sum = 0;
		if (dict != null) {
			foreach (var pair in dict) {
				if (whereFilter == null || whereFilter(pair.Key, pair.Value)) {
					sum += pair.Value;
				}
			}
		}
		return sum;
	}
}

}
