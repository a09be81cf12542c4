// Stand-in for the phone's rating helper com.dalrivel.bfglib.lorvozaRating.
using System;

namespace com.dalrivel.bfglib
{
    public class lorvozaRating
    {
        private static readonly lorvozaRating _shared = new lorvozaRating();

        public static lorvozaRating sharedInstance() => _shared;

        // Stand-in only: true once the player was sent to the store page.
        public bool SentToStore;

        public bool canShowMainMenuRateButton() => !SentToStore;

        public void mainMenuRateApp()
        {
            Console.WriteLine("Rating: opening the store page");
            SentToStore = true;
        }
    }
}
