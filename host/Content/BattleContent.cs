/*
 * Builds the battle's data assets in code: card definitions, their tag bindings, the player's deck
 * and the demon's turn modules for each intensity. Card and Bind are the building blocks, and
 * PlayerDeck and DemonModules are built from them. BattleScene passes the results to the deck
 * manager, the bot manager and the contract manager. Every asset comes from the Asset lookup by
 * name; values with an underscore prefix are passed through Set, and public fields are assigned
 * directly.
 */
using Data;
using System.Collections.Generic;
using UnityEngine;
using static Host.SceneKit;

namespace Host
{
    /// <summary>The battle's assets: cards, tags, the player's deck and the demon's turn modules.</summary>
    internal static class BattleContent
    {
        /// <summary>
        /// Tags with no settings of their own, such as "Piercing" or "BlockLane", are fetched by
        /// name only. Tags that need settings are configured with Set in PlayerDeck.
        /// </summary>
        public static TagSO Tag(string name) => Asset<TagSO>(name);

        public static CardDataSO Card(string id, string name, CardType type, int cost, int damage, int health, string description,
            params TagTriggerBinding[] tags)
        {
            // The asset is looked up by display name but stamped with the design id. The id also
            // keys both sprites, so "ghoul" asks Art for "ghoul.hand" and "ghoul.table".
            var card = Asset<CardDataSO>(name).Set("_designId", id);
            card.cardName = name;
            card.cardType = type;
            card.cost = cost;
            card.damage = damage;
            card.maxHealth = health;
            card.description = description;
            card.handSprite = Art(id + ".hand");
            card.tableSprite = Art(id + ".table");
            // Copies the params array into a new list, so a card with no bindings gets an empty
            // list.
            card.tagTriggers = new List<TagTriggerBinding>(tags);
            return card;
        }

        /// <summary>
        /// value defaults to 0, and every binding in this file leaves it there. Amounts such as
        /// armor, healing or attack count are set on the tag assets instead.
        /// </summary>
        public static TagTriggerBinding Bind(TagSO tag, TagTrigger trigger, int value = 0) =>
            new TagTriggerBinding { tag = tag, trigger = trigger, tagValue = value };

        /// <summary>The player's starting deck: creatures with each rule tag, and a healing spell.</summary>
        public static DeckDataSO PlayerDeck()
        {
            // Each configured tag asset is shared by every card bound to it below. Changing
            // _healAmount here changes every card that uses Heal.
            var shield = Asset<ShieldTagSO>("Shield").Set("_target", ShieldTarget.ColumnAlly).Set("_armorAmount", 1);
            var heal = Asset<HealTagSO>("Heal").Set("_target", HealTarget.Self).Set("_healAmount", 3);
            var swap = Asset<SwapPositionTagSO>("SwapPosition").Set("_axis", MoveAxis.Horizontal);
            var twice = Asset<MultipleAttacksTagSO>("MultipleAttacks").Set("_attacksCount", 2);

            var deck = Asset<DeckDataSO>("Player Deck");
            deck.cards = new List<CardDataSO>
            {
                Card("ghoul", "Ghoul", CardType.Creature, 1, 2, 3, "Бьёт на {damage}."),
                Card("shieldbearer", "Shieldbearer", CardType.Creature, 2, 1, 4, "Щит колонне.", Bind(shield, TagTrigger.OnEntrance)),
                Card("lancer", "Lancer", CardType.Creature, 2, 3, 2, "Пронзает ряд.", Bind(Tag("Piercing"), TagTrigger.OnAttack)),
                Card("warden", "Warden", CardType.Creature, 2, 1, 5, "Держит линию.", Bind(Tag("BlockLane"), TagTrigger.OnAttack)),
                Card("reaper", "Reaper", CardType.Creature, 3, 2, 3, "Бьёт всех впереди.", Bind(Tag("AttackAllAvailableCardsInfront"), TagTrigger.OnAttack)),
                Card("drifter", "Drifter", CardType.Creature, 1, 1, 2, "Смещается в конце хода.", Bind(swap, TagTrigger.OnTurnEnd)),
                Card("twinfang", "Twin Fang", CardType.Creature, 2, 1, 3, "Бьёт дважды.", Bind(twice, TagTrigger.OnAttack)),
                Card("mending", "Mending", CardType.Spell, 1, 0, 0, "Лечит союзника на 3.", Bind(heal, TagTrigger.OnSpellCast)),
            };
            // Index 7 is Mending, the only spell in the list. If the entries are reordered, this
            // index has to follow it.
            deck.cards[7].spellTargetType = SpellTargetType.PlayerOnly;
            return deck;
        }

        /// <summary>One module per intensity; each places demon creatures on the enemy lines (1 back, 2 front).</summary>
        public static List<TurnsModule>[] DemonModules()
        {
            var imp = Card("imp", "Imp", CardType.Creature, 0, 1, 2, "");
            var brute = Card("brute", "Brute", CardType.Creature, 0, 2, 4, "");
            // Slot intensity-1 holds that intensity's list, so intensity 1 lands at index 0.
            // BattleScene reads modules[0], [1] and [2] in that order.
            var result = new List<TurnsModule>[3];
            for (int intensity = 1; intensity <= 3; intensity++)
            {
                // Only the intensity-1 module gets ModuleStartStatus.Start; intensities 2 and 3
                // get NotStart.
                var module = Asset<TurnsModule>("Module " + intensity)
                    .Set("_moduleId", "M" + intensity)
                    .Set("_primaryType", ModulePrimaryType.Balanced)
                    .Set("_startStatus", intensity == 1 ? ModuleStartStatus.Start : ModuleStartStatus.NotStart);
                module.TurnIntensity = intensity;
                module.ModuleTurns = new[]
                {
                    Group(Put(imp, 1, 2, 1, 1)),
                    Group(Put(intensity == 1 ? imp : brute, 2, 2, 2, 1)),
                    Group(Put(brute, 3, 2, 3, 1)),
                };
                result[intensity - 1] = new List<TurnsModule> { module };
            }
            return result;
        }

        private static TurnsModule.ModuleTurn Group(params TurnsModule.Turn[] turns) => new TurnsModule.ModuleTurn { Turns = turns };

        private static TurnsModule.Turn Put(CardDataSO card, int column, int line, int reserveColumn, int reserveLine) => new TurnsModule.Turn
        {
            CardToPut = card,
            MainCordsToPut = new SlotCoordinates { Column = column, Line = line },
            ReserveCordsToPut = new SlotCoordinates { Column = reserveColumn, Line = reserveLine },
        };
    }
}
