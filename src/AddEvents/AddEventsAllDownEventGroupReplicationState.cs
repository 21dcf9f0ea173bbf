/*
 * Plain struct of five bools, enabled and checkP1 to checkP4; no logic.
 */
namespace AddEvents;
    internal struct AddEventsAllDownEventGroupReplicationState
    {
        public bool enabled;
        public bool checkP1;
        public bool checkP2;
        public bool checkP3;
        public bool checkP4;
    }
