using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;

namespace EVVONEX.Unity
{
    /// <summary>
    /// Statically contains and provides lookups of registered asset type conversions.
    /// 
    /// Typically in DF, we are interested in converting the data we read off disk into a
    /// form that can actually be consumed by our Unity game. But there are times we need
    /// to convert back into the raw on-disk format, or even convert to and from other formats.
    /// </summary>
    public static class AssetConverter
    {
        // nested Dictionary lookup wants TSource as key, but a different dictionary for converting
        // the same data to different result types.
        private static Dictionary<Type, Dictionary<Type, Func<object, object>>> _conversions;

        /// <summary>
        /// The built-in conversions are all from WWW, and run once before any Convert or
        /// RegisterConversion call.
        /// </summary>
        static AssetConverter()
        {
            _conversions = new Dictionary<Type, Dictionary<Type, Func<object, object>>>();

            RegisterConversion<WWW, Texture2D>(delegate (WWW www) { return www.texture; });
            RegisterConversion<WWW, AudioClip>(WWWAudioExtensions.GetAudioClip);
            RegisterConversion<WWW, string>(delegate (WWW www) { return www.text; });
            RegisterConversion<WWW, byte[]>(delegate (WWW www) { return www.bytes; });
            RegisterConversion<WWW, AssetManifest>(delegate (WWW www) {
                // The manifest is parsed from a copy of the downloaded bytes; disposing the reader
                // also disposes the memory stream.
                using (StreamReader sr = new StreamReader(new MemoryStream(www.bytes)))
                {
                    AssetManifest manifest = new AssetManifest();
                    manifest.Load(sr);

                    return manifest;
                }
            });
        }

        /// <summary>
        /// Register a new conversion from TSource to TResult.
        /// </summary>
        /// <typeparam name="TSource">The type of asset you are converting from.</typeparam>
        /// <typeparam name="TResult">The type of asset you are converting to.</typeparam>
        /// <param name="conversion">Conversion function to be called.</param>
        public static void RegisterConversion<TSource, TResult>(Func<TSource, TResult> conversion)
            where TSource : class
            where TResult : class
        {
            Type sourceType = typeof(TSource);
            Type resultType = typeof(TResult);

            if (!_conversions.ContainsKey(sourceType))
            {
                // Each source type gets its own inner dictionary keyed by result type.
                _conversions.Add(sourceType, new Dictionary<Type, Func<object, object>>());
            }

            // Registering the same pair again replaces the earlier conversion. The wrapper casts
            // with "as", so a source of another type reaches the conversion as null.
            _conversions[sourceType][resultType] = delegate (object obj) { return conversion(obj as TSource); };
        }

        /// <summary>
        /// Convert from TSource to TResult.
        /// 
        /// Generic typing allows Unity style type-safe conversions:
        /// 
        /// Texture texture = AssetConverter.Convert&lt;WWW, Texture&gt;(www);
        /// </summary>
        /// <typeparam name="TSource">The type of asset you are converting from.</typeparam>
        /// <typeparam name="TResult">The type of asset you are converting to.</typeparam>
        /// <returns>The TResult produced by the conversion, or null if the conversion was not possible</returns>
        public static TResult Convert<TSource, TResult>(TSource source)
            where TSource : class
            where TResult : class
        {
            Type sourceType = typeof(TSource);
            Type resultType = typeof(TResult);

            // Lookup is by exact static types: an unregistered pair gives null, and a registration
            // for a base type is not found for a derived one.
            Dictionary<Type, Func<object, object>> conversions;
            Func<object, object> conversion;
            if (!_conversions.TryGetValue(sourceType, out conversions) || !conversions.TryGetValue(resultType, out conversion))
            {
                return null;
            }
            return conversion(source) as TResult;
        }
    }
}
