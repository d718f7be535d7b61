/*
 * Rewrites product ids in saved-project JSON files in place, replacing each numeric id with what
 * ProductIdMapper.Map returns. MapIndex walks an index array of descriptors, drops those whose
 * mapping throws InvalidDataException, rewrites the file and returns the remaining project ids.
 * MapDefinition maps the nested descriptor id and the top-level id of one definition file. Both
 * edit the parsed token tree, write it back unindented, pass FileLoadException through and wrap
 * other unexpected errors in InvalidDataException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace saved_project_migration
{
    internal static class JsonProductMapper
    {
        private const string JsonIdentifierProductId = "productId";

        private const string JsonIdentifierDescriptor = "descriptor";

        public static ImportResult MapIndex(string indexJsonFilename, out IEnumerable<string> updatedProjectList)
        {
            try
            {
                var results = new ImportResult();
                var descriptorArray = ReadJsonObj(indexJsonFilename) as Newtonsoft.Json.Linq.JArray;
                // The loop runs over this copy so that removing failed descriptors from
                // descriptorArray does not disturb the enumeration.
                var descriptorsCopy = new Newtonsoft.Json.Linq.JToken[descriptorArray.Count];
                descriptorArray.CopyTo(descriptorsCopy, 0);

                foreach (var descriptor in descriptorsCopy)
                {
                    try
                    {
                        MapProductId(descriptor[JsonIdentifierProductId]);
                        results.SuccessfulCount++;
                    }
                    catch (InvalidDataException)
                    {
                        // Removing the descriptor keeps it out of both the rewritten index and the
                        // returned project list.
                        descriptorArray.Remove(descriptor);
                        results.FailedCount++;
                    }
                }

                WriteJsonFromObj(descriptorArray, indexJsonFilename);
                // The query is deferred, so it reads descriptorArray when the caller enumerates
                // it, and each "id" token is turned into text with ToString.
                updatedProjectList = descriptorArray.Select(descriptor => descriptor["id"]).Select(projectId => projectId.ToString());
                return results;
            }
            catch (FileLoadException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Error mapping product ids.", e);
            }
        }

        public static void MapDefinition(string definitionJsonFilename)
        {
            try
            {
                var definitionObj = ReadJsonObj(definitionJsonFilename);
                MapProductId(definitionObj[JsonIdentifierDescriptor][JsonIdentifierProductId]);
                // If either mapping throws, the write below is skipped and the file on disk stays
                // unchanged.
                MapProductId(definitionObj[JsonIdentifierProductId]);
                WriteJsonFromObj(definitionObj, definitionJsonFilename);
            }
            catch (FileLoadException)
            {
                throw;
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Error mapping product ids.", e);
            }
        }

        private static dynamic ReadJsonObj(string filename)
        {
            var json = File.ReadAllText(filename);
            return JsonConvert.DeserializeObject(json);
        }

        private static void WriteJsonFromObj(dynamic jsonObj, string filename)
        {
            string json = JsonConvert.SerializeObject(jsonObj, Formatting.None);
            File.WriteAllText(filename, json);
        }

        private static void MapProductId(Newtonsoft.Json.Linq.JToken productId)
        {
            var productIdValue = productId as Newtonsoft.Json.Linq.JValue;
            var mappedProductId = ProductIdMapper.Map((long)productIdValue.Value);
            // The token is changed in place, so the new value appears in the parent object when it
            // is serialized.
            productIdValue.Value = mappedProductId;
        }
    }
}
