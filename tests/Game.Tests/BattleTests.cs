/*
 * Each fact starts in a fresh battle, since BattleTest's default constructor starts one. It drives
 * the battle through host commands and the BattleTest helpers, then checks scene components, the
 * show text in Output and the debug messages in Log. Some facts reach a state fast by calling game
 * methods or by setting private fields through Serialized. Two facts call StartBattle again to
 * check a second outcome in a new battle.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class BattleTests : BattleTest
    {
        [Fact]
        public void ABattleStartsWithAHandAndTheDemonsFirstCard()
        {
            // The deal gives five cards while the demon's opening Imp already stands on slot 1-2
            // as an enemy card.
            Assert.Equal(5, Hand.CardsInHand.Count);
            Card imp = SlotAt(1, 2).CurrentCard;
            Assert.Equal("Imp", imp.Data.Data.cardName);
            Assert.Equal(BattleManager.Type.Enemy, imp.TypeOfCard);
            Assert.IsType<PreparationState>(Battle.CurrentState);
            Do("show Table");
            Assert.Contains("Lever [button]", Output.ToString());
        }

        [Fact]
        public void EscapeCancelsTheMulliganAndKeepsItsButtonForALaterSwap()
        {
            // Escape closes the panel without spending the swap, so Mulligan can still open it and
            // swap afterwards.
            Do("click Table/Mulligan Button", "wait 0.5", "key Escape", "wait 0.5", "show Table");
            Assert.False(Find<MulliganManager>().IsActive);
            Assert.Null(At("Mulligan Panel"));
            Assert.Contains("Mulligan Button [button]", Output.ToString());
            Mulligan();
        }

        [Fact]
        public void ACreatureIsPlayedOnAMarkedSlotForItsCostAndRefusedWithTooFewSouls()
        {
            Card ghoul = InHand("Ghoul");
            Click(ghoul);
            Do("wait 0.5");
            Assert.All(Enumerable.Range(1, 3), c => Assert.True(SlotAt(c, 3).IsAvailable && SlotAt(c, 4).IsAvailable));
            Assert.False(SlotAt(2, 2).IsAvailable);

            Do("hover Board/Slot 1-3");
            // Hovering slot 1-3 must light the outline of the Imp on slot 1-2; the true argument
            // lets the search reach an inactive outline object.
            Assert.True(SlotAt(1, 2).CurrentCard.GetComponentInChildren<CardOutline>(true).OutlineVisible);
            Do("click Board/Slot 1-3", "wait 1.5");

            Assert.Same(ghoul, SlotAt(1, 3).CurrentCard);
            Assert.Equal(19, PlayerSouls.CurrentHealth);

            // 19 - 17 leaves 2 souls, too few for the Lancer, so slot 2-3 stays empty, the souls
            // stay at 2 and the log gets the refusal.
            PlayerSouls.TakeDamage(17);
            SkipLines(); // the low souls line takes the camera
            Play("Lancer", 2, 3);
            Assert.Null(SlotAt(2, 3).CurrentCard);
            Assert.Equal(2, PlayerSouls.CurrentHealth);
            Assert.Contains(Log, line => line.StartsWith("Недостаточно здоровья"));
        }

        [Fact]
        public void ASpellIsCastOnItsTargetInTheAutoBattle()
        {
            Card ghoul = Play("Ghoul", 1, 3);
            // The 2 damage gives Mending something to heal; the spell stays Placed on the Ghoul's
            // slot until the lever runs the auto battle.
            ghoul.Damagable.TakeDamage(2);
            SkipLines(); // the hurt line takes the camera
            Card mending = Play("Mending", 1, 3);
            Assert.True(mending != null && mending.CurrentState == Card.State.Placed);

            PullLever();

            Assert.True(mending == null);
            Assert.Equal(3, ghoul.Damagable.CurrentHealth);
        }

        [Fact]
        public void APlacedCardZoomsOnTheTableAndBack()
        {
            Card ghoul = Play("Ghoul", 1, 3);
            Do("key W", "wait 1");
            string art = "Board/Slot 1-3/Card(Clone)/Visual/Artwork";
            Assert.Equal("ghoul.table", At(art).GetComponent<UnityEngine.UI.Image>().sprite.name);

            Click(ghoul);
            Do("wait 0.5");
            Assert.Equal("ghoul.hand", At(art).GetComponent<UnityEngine.UI.Image>().sprite.name);
            // A click zooms a placed card: the hand artwork replaces the table one and the scale
            // passes 1.7; a second click brings both back.
            Assert.True(ghoul.transform.localScale.x > 1.7f);

            Click(ghoul);
            Do("wait 0.5");
            Assert.Equal("ghoul.table", At(art).GetComponent<UnityEngine.UI.Image>().sprite.name);
            Assert.Equal(1f, ghoul.transform.localScale.x, 3);

            Card lancer = InHand("Lancer"); // put down at once, while it still flies to the wait position
            Click(lancer);
            if (lancer.CurrentState != Card.State.Selected) Click(lancer);
            Do("click Board/Slot 2-3", "wait 1");
            Assert.Same(lancer, SlotAt(2, 3).CurrentCard);
            // The Lancer must end on the slot itself with a zero local position, not where its
            // flight was cut off.
            Assert.Equal(Vector3.zero, lancer.transform.localPosition);
        }

        [Fact]
        public void TheDemonsSpellFindsTheCreatureItsModulePlaced()
        {
            // The test takes the first turn of the second step of the demon's first intensity-1
            // module as the Imp it places.
            var module = ((System.Collections.Generic.List<TurnsModule>)Serialized.Get(Find<BotManager>(), "_modulesIntensity1"))[0];
            TurnsModule.Turn imp = module.ModuleTurns[1].Turns[0];
            // A2 names that placing action and the added Mending turn targets it, so the spell
            // must find the creature the same module just put down.
            imp.ActionId = "A2";
            module.ModuleTurns[1].Turns = new[] { imp, new TurnsModule.Turn { CardToPut = Design("Mending"), TargetActionId = "A2" } };

            PullLever();

            Assert.Equal("Imp", SlotAt(2, 2).CurrentCard.Data.Data.cardName);
            Assert.Contains(SlotAt(2, 2).GetComponentsInChildren<Card>(), c => c.Data.Data.cardName == "Mending");
        }

        [Fact]
        public void AFlameGoingOutTakesTheCameraAndAHandCardBringsItBack()
        {
            Find<RunManager>().LoseSin();
            Assert.Equal(CameraManager.CameraView.Candles, Find<CameraManager>().CurrentView);
            Click(Hand.CardsInHand[0]); // the hand's view was the one before the candles
            Assert.Equal(CameraManager.CameraView.Hand, Find<CameraManager>().CurrentView);
        }

        [Fact]
        public void TheLeverRunsTheAutoBattleKillsForABountyAndThenTheDemonPlays()
        {
            Card ghoul = Play("Ghoul", 1, 3);

            PullLever();

            Card contract = SlotAt(1, 2).CurrentCard; // the kill leaves a neutral contract card on the Imp's slot
            Assert.True(contract.IsContractCard && contract.TypeOfCard == BattleManager.Type.None);
            Assert.Contains(Log, line => line.StartsWith("Контракт: создана карта"));
            Assert.Equal(3, ghoul.Damagable.CurrentHealth);
            Assert.Equal(20, PlayerSouls.CurrentHealth); // 19 after the Ghoul's cost, and the bounty the contract left
            // After the fight the demon plays a new Imp on 2-2, the battle moves to the draw
            // choice and the lever stops taking clicks.
            Assert.Equal("Imp", SlotAt(2, 2).CurrentCard.Data.Data.cardName);
            Assert.IsType<DrawChoiceState>(Battle.CurrentState);
            Assert.False(At("Table/Lever").GetComponent<InteractableButton>().Interactable);
        }

        [Fact]
        public void ThePostBattleDrawGivesACardOrSoulsAndTheNextTurnBegins()
        {
            PullLever();
            Do("click Table/Take Card", "wait 2");
            Assert.Equal(6, Hand.CardsInHand.Count);
            Assert.Equal(2, Find<TurnManager>().TurnCount);
            Assert.IsType<PreparationState>(Battle.CurrentState);

            PlayerSouls.TakeDamage(5);
            PullLever();
            // Souls are read after the lever since the fight can change them; Take Souls then adds
            // 3 and turn 3 begins.
            int souls = PlayerSouls.CurrentHealth;
            Do("click Table/Take Souls", "wait 2");
            Assert.Equal(souls + 3, PlayerSouls.CurrentHealth);
            Assert.Equal(3, Find<TurnManager>().TurnCount);
        }

        [Fact]
        public void TheDrawOfferConcedesTheBattleOrGoesOn()
        {
            // The handler subscribes once and serves both battles, so conceded turns true only
            // when the second offer is taken.
            bool conceded = false;
            MapEvents.OnBattleConceded += () => conceded = true;
            // A turn limit of 1 makes the demon offer the draw after the first turn; the limit is
            // set again for the restarted battle.
            Serialized.Set(Find<TurnManager>(), "_concessionAfterTurn", 1);
            PullLever();
            Do("click Table/Take Card", "wait 2");
            SkipLines(); // the demon offers the draw
            Do("click Choice Panel/Content/Choice_2", "wait 1");
            Assert.False(conceded);
            Assert.IsType<PreparationState>(Battle.CurrentState);

            StartBattle();
            Serialized.Set(Find<TurnManager>(), "_concessionAfterTurn", 1);
            PullLever();
            Do("click Table/Take Card", "wait 2");
            SkipLines();
            Do("click Choice Panel/Content/Choice_1", "wait 1");
            Assert.True(conceded);
            Assert.Contains(Log, line => line.Contains("бой окончен, ничья"));
        }

        [Fact]
        public void TheBattleIsWonOrLostWhenAHerosSoulsRunOut()
        {
            var column = At("Demon/Soul Column").transform;
            float top = column.localPosition.y;
            // 20 damage empties the demon's souls: the slider reads 0, the soul column sinks below
            // its first height and the log ends the battle as a win.
            DemonSouls.TakeDamage(20);
            Do("wait 1", "show Demon");
            Assert.Contains("Souls [slider 0]", Output.ToString());
            Assert.True(column.localPosition.y < top);
            Assert.Contains(Log, line => line.Contains("бой окончен, победа"));

            StartBattle();
            PlayerSouls.TakeDamage(20);
            Do("wait 1");
            Assert.Contains(Log, line => line.Contains("бой окончен, поражение"));
            Assert.Null(Battle.CurrentState);
        }
    }
}
