/*
 * Translates old product ids to new ones using a table loaded from a semicolon-separated resource
 * embedded in the assembly. The first call to Map fills the shared dictionary through Init, and
 * later calls only look ids up.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace saved_project_migration
{
    static class ProductIdMapper
    {
        /// <summary>
        /// Stays null until a load succeeds, so after a failed load the next Map call tries again.
        /// </summary>
        private static Dictionary<long, long> _productIdMap;

        #region public interface
        public static long Map(long productId)
		{
            if (_productIdMap == null)
                Init();

            if (!_productIdMap.TryGetValue(productId, out var result))
                throw new InvalidDataException("productId unknown");

            return result;
        }
        #endregion
            
        private static void Init()
        {
            try
            {
                _productIdMap = ReadProductIdMappings("saved_project_migration.productIdMap.csv");
            }
            catch (Exception e)
            {
                throw new FileLoadException("Error loading product id mappings.", e);
            }
        }

        private static Dictionary<long, long> ReadProductIdMappings(string productidmapCsvResourceName)
        {
            Dictionary<long, long> result = new Dictionary<long, long>();

            using StreamReader reader = new StreamReader(typeof(ProductIdMapper).Assembly.GetManifestResourceStream(productidmapCsvResourceName));
            while (!reader.EndOfStream)
            {
                // Each line holds the old id, then the new id; for example, "12;34" maps 12 to 34.
                // Extra columns are ignored. A short line, a non-numeric value or a repeated old
                // id throws, and Init wraps that exception.
                var cols = reader.ReadLine().Split(';');
                var oldProductId = long.Parse(cols[0]);
                var newProductId = long.Parse(cols[1]);
                result.Add(oldProductId, newProductId);
            }

            return result;
        }
    }
}
