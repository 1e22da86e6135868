/*
 * Keeps, for each media server and media type, a list of item ids the user has hidden. The list is
 * loaded once from the HiddenServerItems application setting when the class is first used, and
 * Save writes it back. The static constructor parses the delimited setting string into a nested
 * dictionary. Add and Remove edit that dictionary in memory, and HiddenItemsForServer reads it.
 * Save first drops empty per-type lists through CleanUpServerEntries and then serializes the
 * dictionary in the same format the constructor parses, so the writer and the parser must stay in
 * step. All state lives in one static dictionary shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PVControlPointManagedLibrary;
using MediaManager.Properties;

namespace MediaManager.Controls
{
    public static class HiddenServerItems
    {
        // outer dictionary key is the server's unique id; inner dictionary key is a MEDIA_ITEM_M_TYPE name, its value the List<string> of item ids within that media type
        private static Dictionary<string, Dictionary<string, List<string>>> itemsDictionary;

        static HiddenServerItems()
        {
            // populate from Settings if they are there 
            // format: 
            // ServerId #1 + '^' + MediaType1 + '#' + ItemId1-1 (if exists) + '!' + MediaType1 + '#' + ItemId1-2 (if exists) + '!' + MediaType1 + '#' + ItemId1-3 (if exists) + '!' + MediaType1 + ... + '!' + MediaTypeN + '#' MediaTypeN-LastItemId
            // + '&'
            // ServerId #2 + '^' + MediaType1 + '#' + ItemId1-1 (if exists) + '!' + MediaType1 + '#' + ItemId1-2 (if exists) + '!' + MediaType1 + '#' + ItemId1-3 (if exists) + '!' + MediaType1 + ... + '!' + MediaTypeN + '#' MediaTypeN-LastItemId
            // + '&'
            // ServerId #N + '^' + MediaType1 + '#' + ItemId1-1 (if exists) + '!' + MediaType1 + '#' + ItemId1-2 (if exists) + '!' + MediaType1 + '#' + ItemId1-3 (if exists) + '!' + MediaType1 + ... + '!' + MediaTypeN + '#' MediaTypeN-LastItemId
            itemsDictionary = new Dictionary<string, Dictionary<string, List<string>>>();
            string combinedString = Settings.Default.HiddenServerItems;
            if (combinedString != null && combinedString != "")
            {
                string[] serverEntries = combinedString.Split('&');
                foreach (string serverEntry in serverEntries)
                {
                    string[] serverIdAndMediaTypeEntries = serverEntry.Split('^');
                    // A segment without exactly one '^' is skipped, so that server's ids are
                    // dropped and the rest of the string still loads.
                    if (serverIdAndMediaTypeEntries.Length == 2) // should be length of 2
                    {
                        string serverId = serverIdAndMediaTypeEntries[0];
                        string[] mediaTypeAndIdEntries = serverIdAndMediaTypeEntries[1].Split('!');
                        // The entry is made before the ids are added so the indexing below finds a
                        // ready list. The media type in each pair must therefore name one of the
                        // three types that CreateDictionaryEntryForServer sets up.
                        CreateDictionaryEntryForServer(serverId);
                        foreach (string mediaTypeAndIdEntry in mediaTypeAndIdEntries)
                        {
                            // Each pair is type, '#', id. For example, "S1^T#a!T#b" yields server
                            // S1 with ids a and b under type T.
                            string[] mediaTypeAndId = mediaTypeAndIdEntry.Split('#');

                            string mediaType = mediaTypeAndId[0];
                            string itemId = mediaTypeAndId[1];

                            // add this to the list
                            itemsDictionary[serverId][mediaType].Add(itemId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when the server is null or unknown, lacks the type, or
        /// has no ids for it. Otherwise it returns a new array copied from the stored list, so a
        /// caller that changes the array leaves the list untouched.
        /// </summary>
        public static string[] HiddenItemsForServer(PVMediaServerM server, MEDIA_ITEM_M_TYPE type)
        {
            string[] items = null;
            if (server != null)
            {
                string serverId = server.UniqueId;
                string mediaType = type.ToString();
                if (itemsDictionary.ContainsKey(serverId))
                {
                    if (itemsDictionary[serverId].ContainsKey(mediaType))
                    {
                        if (itemsDictionary[serverId][mediaType].Count > 0)
                        {
                            // only return a value if there are items
                            items = itemsDictionary[serverId][mediaType].ToArray<string>();
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Creates the server entry on demand and recreates a type list that CleanUpServerEntries
        /// removed. Ids are not checked for duplicates, so the same id can be stored twice.
        /// </summary>
        public static void Add(string itemId, string serverId, MEDIA_ITEM_M_TYPE mediaType)
        {
            CreateDictionaryEntryForServer(serverId);
            if (!itemsDictionary[serverId].ContainsKey(mediaType.ToString()))
            {
                itemsDictionary[serverId][mediaType.ToString()] = new List<string>();
            }
            itemsDictionary[serverId][mediaType.ToString()].Add(itemId);
        }

        public static void Remove(string itemId, string serverId, MEDIA_ITEM_M_TYPE mediaType)
        {
            List<string> hiddenIds = null;
            // An unknown server or type leaves hiddenIds null, and the method does nothing.
            if (itemsDictionary.ContainsKey(serverId))
            {
                if (itemsDictionary[serverId].ContainsKey(mediaType.ToString()))
                {
                    hiddenIds = itemsDictionary[serverId][mediaType.ToString()];
                }
            }
            if (hiddenIds != null)
            {
                for (int i = 0; i < hiddenIds.Count; i++)
                {
                    if (hiddenIds[i] == itemId)
                    {
                        hiddenIds.RemoveAt(i);
                        // Stepping i back after RemoveAt re-tests the element that shifted into
                        // slot i, so every copy of itemId goes. For example, removing "a" from [a,
                        // a, b] leaves [b].
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Only the MUSIC, PHOTO and VIDEO keys are checked. A server whose lists are all empty
        /// keeps its entry with an empty inner dictionary, which Save then skips. Removing inner
        /// keys while enumerating the outer dictionary is allowed because the outer collection is
        /// not changed.
        /// </summary>
        public static void CleanUpServerEntries()
        {
            foreach (KeyValuePair<string, Dictionary<string, List<string>>> idAndDict in itemsDictionary)
            {
                string serverId = idAndDict.Key;

                // clean up any empty Lists for each MEDIA_ITEM_M_TYPE
                if (itemsDictionary[serverId].ContainsKey(MEDIA_ITEM_M_TYPE.MUSIC.ToString()) && itemsDictionary[serverId][MEDIA_ITEM_M_TYPE.MUSIC.ToString()].Count == 0)
                {
                    itemsDictionary[serverId].Remove(MEDIA_ITEM_M_TYPE.MUSIC.ToString());
                }
                if (itemsDictionary[serverId].ContainsKey(MEDIA_ITEM_M_TYPE.PHOTO.ToString()) && itemsDictionary[serverId][MEDIA_ITEM_M_TYPE.PHOTO.ToString()].Count == 0)
                {
                    itemsDictionary[serverId].Remove(MEDIA_ITEM_M_TYPE.PHOTO.ToString());
                }
                if (itemsDictionary[serverId].ContainsKey(MEDIA_ITEM_M_TYPE.VIDEO.ToString()) && itemsDictionary[serverId][MEDIA_ITEM_M_TYPE.VIDEO.ToString()].Count == 0)
                {
                    itemsDictionary[serverId].Remove(MEDIA_ITEM_M_TYPE.VIDEO.ToString());
                }
            }
        }

        public static void Save()
        {
            // first clean up any empty Lists, as those were just cruft
            CleanUpServerEntries();

            // then save it to Settings
            string combinedString = "";
            foreach (KeyValuePair<string, Dictionary<string, List<string>>> idAndDict in itemsDictionary)
            {
                // Servers left with no type lists after cleanup produce no segment, so no bare
                // "id^" is written.
                if (idAndDict.Value.Count != 0)
                {
                    // The '&' goes only between server segments, never before the first or after
                    // the last.
                    if (combinedString != "")
                    {
                        combinedString += "&";
                    }
                    combinedString += idAndDict.Key + "^";
                    string mediaTypeAndMediaIds = "";
                    foreach (KeyValuePair<string, List<string>> MediaTypeAndList in idAndDict.Value)
                    {
                        foreach (string itemId in MediaTypeAndList.Value)
                        {
                            // The '!' separates pairs across all types of one server. For example,
                            // MUSIC [a] and VIDEO [c] give "MUSIC-text#a!VIDEO-text#c", where each
                            // type text is that type's ToString value.
                            if (mediaTypeAndMediaIds != "")
                            {
                                mediaTypeAndMediaIds += "!";
                            }
                            mediaTypeAndMediaIds += MediaTypeAndList.Key + "#" + itemId;
                        }
                    }
                    combinedString += mediaTypeAndMediaIds;
                }
            }
            // Replaces the whole stored string. An empty dictionary writes an empty string, which
            // the constructor reads as nothing hidden.
            Settings.Default.HiddenServerItems = combinedString;
        }

        /// <summary>
        /// Does nothing when the server already has an entry, so calling it repeatedly never
        /// discards ids added earlier.
        /// </summary>
        private static void CreateDictionaryEntryForServer(string serverId)
        {
            if (!itemsDictionary.ContainsKey(serverId))
            {
                List<string> audioList = new List<string>();
                List<string> imageList = new List<string>();
                List<string> videoList = new List<string>();
                // dictionary is a list of a list
                Dictionary<string, List<string>> mediaTypesAndIds = new Dictionary<string, List<string>>();
                mediaTypesAndIds.Add(MEDIA_ITEM_M_TYPE.MUSIC.ToString(), audioList);
                mediaTypesAndIds.Add(MEDIA_ITEM_M_TYPE.PHOTO.ToString(), imageList);
                mediaTypesAndIds.Add(MEDIA_ITEM_M_TYPE.VIDEO.ToString(), videoList);
                // add it to the outer dictionary
                itemsDictionary[serverId] = mediaTypesAndIds;
            }
        }
    }
}
