/*
 * Checks the content catalog's lookups by id and key, and entity creation from a definition
 * through a test session on a spawn world.
 */
using System;
using Photon.Deterministic;
using Quantum;
using Xunit;
using Assert = Xunit.Assert;

namespace RaccoonHeist.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Three definitions: an enabled prototype with id 3 and MaxHealth 40, a disabled one with
        /// id 7 sharing that prototype, and enabled scenery with id 9 and no prototype.
        /// </summary>
        static HeistContentCatalog Catalog(EntityPrototype prototype) => new HeistContentCatalog
        {
            Definitions = new[]
            {
                new HeistContentDefinition { Id = 3, Key = "vase", Enabled = true, Kind = HeistContentKind.QuantumPrototype, Prototype = prototype, MaxHealth = 40 },
                new HeistContentDefinition { Id = 7, Key = "old-vase", Enabled = false, Kind = HeistContentKind.QuantumPrototype, Prototype = prototype },
                new HeistContentDefinition { Id = 9, Key = "shelf", Enabled = true, Kind = HeistContentKind.Scenery }
            }
        };

        [Fact]
        public void CatalogFindsEnabledDefinitionsOnly()
        {
            var catalog = Catalog(new EntityPrototype());
            // TryGet still returns the disabled id 7; Get and ResolveId refuse it with
            // InvalidOperationException, as they refuse unknown ids and keys.
            Assert.True(catalog.TryGet(7, out var retired));
            Assert.Equal("old-vase", retired.Key);
            Assert.False(catalog.TryGet(4, out _));
            Assert.Equal("vase", catalog.Get(3).Key);
            Assert.Equal(9, catalog.ResolveId("shelf"));
            Assert.Throws<InvalidOperationException>(() => catalog.Get(4));
            Assert.Throws<InvalidOperationException>(() => catalog.Get(7));
            Assert.Throws<InvalidOperationException>(() => catalog.ResolveId("old-vase"));
            Assert.Throws<InvalidOperationException>(() => catalog.ResolveId("lamp"));
        }

        [Fact]
        public void SpawnPlacesThePrototypeWithFullHealth()
        {
            var world = TestWorlds.Spawns();
            world.ContentCatalog = Catalog(new EntityPrototype { Components = new ComponentPrototype[] { new Transform3DPrototype(), new Quantum.Prototypes.HeistContentPrototype { Health = 5 } } });
            using var session = new HeistTestSession(world);
            var rotation = FPQuaternion.Euler(0, 45, 0);

            var entity = HeistContentSpawn.Create(session.Frame, 3, new FPVector3(1, 2, 3), rotation);

            Assert.Equal(new FPVector3(1, 2, 3), session.Frame.Get<Transform3D>(entity).Position);
            Assert.Equal(rotation, session.Frame.Get<Transform3D>(entity).Rotation);
            var content = session.Frame.Get<HeistContent>(entity);
            Assert.Equal(3, content.DefinitionId);
            // The prototype sets Health 5, yet the entity gets 40, the definition's MaxHealth.
            Assert.Equal((FP)40, content.Health);
            var count = session.Frame.EntityCount;
            Assert.Throws<InvalidOperationException>(() => HeistContentSpawn.Create(session.Frame, 9, FPVector3.Zero, FPQuaternion.Identity));
            // Id 9 is scenery, not a Quantum prototype, so creation throws and the entity count is
            // unchanged: no partial entity is left.
            Assert.Equal(count, session.Frame.EntityCount);
        }
    }
}
