/*
 * Returns the first entity the manager reports as having component T, or the default value when
 * there is none.
 */
using System.Linq;
using Artemis;
using Artemis.Manager;

namespace SelleMex.Game {
    public static class EntityManagerExtensions {
        public static Entity GetOneEntityWith<T>(this EntityManager entityManager) {
            return entityManager.GetEntities(Aspect.One(typeof(T))).FirstOrDefault();
        }
    }
}
