/*
 * Helpers for finding characters. One gathers the characters of every room into a single list, and
 * the other uses reflection to check whether a character data's starting status effects include a
 * given status ID.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace NightmareClan.Plugin.Common
{
    /// <summary>
    /// 按房间收集角色：遍历 <c>RoomManager.GetNumRooms</c> 个房间，
    /// 逐个用 <c>MonsterManager.AddCharactersInRoomToList(list, roomIndex)</c> 加入列表。
    /// </summary>
    internal static class CharacterQuery
    {
        internal static List<CharacterState> CollectAllFriendlyUnits(RoomManager roomManager, MonsterManager monsterManager)
        {
            var result = new List<CharacterState>();
            if (roomManager == null || monsterManager == null)
            {
                return result;
            }

            int roomCount = roomManager.GetNumRooms();
            // Rooms are appended in index order from 0 up to GetNumRooms minus 1, so the list is
            // grouped by room. Null managers give an empty list, not null.
            for (int i = 0; i < roomCount; i++)
            {
                monsterManager.AddCharactersInRoomToList(result, i);
            }

            return result;
        }

        // 通过反射读 CharacterData.startingStatusEffects，判断是否含指定状态（不区分大小写）。
        internal static bool HasStartingStatusEffect(CharacterData data, string statusId)
        {
            if (data == null || StartingStatusEffectsField == null)
            {
                return false;
            }
            try
            {
                // The private field is read through reflection. A value that is not a
                // StatusEffectStackData array, null included, counts as no match.
                if (!(StartingStatusEffectsField.GetValue(data) is StatusEffectStackData[] stackDatas))
                {
                    return false;
                }
                foreach (var stack in stackDatas)
                {
                    if (stack != null && string.Equals(stack.statusId, statusId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning("读取单位固定状态失败：" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Looked up once when the class initializes. If the field is not found,
        /// HasStartingStatusEffect returns false.
        /// </summary>
        private static readonly FieldInfo StartingStatusEffectsField =
            AccessTools.Field(typeof(CharacterData), "startingStatusEffects");
    }
}
