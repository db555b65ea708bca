using LitJson;

namespace Muneris {
    //Every class named under muneris.plugins is one of these
    public interface Plugin {
        void Initialize(VariableProvider data);
        void Reconfigure(VariableProvider data);
    }

    public interface VariableProvider {
        object Get(string name);
        //Replaces the envars; false when they have not changed
        bool Update(JsonData data);
    }

    public enum MediationType {
        MEDIATION_TAKEOVER,
        MEDIATION_ADS
    }
}
