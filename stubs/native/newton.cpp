// Stand-in for the Newton Game Dynamics 1.5x API (Newton.dll) as called by the interop layer (NativeMethods, NovaVortexInternal),
// handed on to Bullet. Handles are small indices (1..n) into one table, cast to the pointer types, so the int handles
// the managed side keeps round-trip on 64 bits; 0 = none. Matrices are 16 floats, D3D row-major, translation in 12..14.
#include <btBulletDynamicsCommon.h>
#include <BulletCollision/CollisionDispatch/btCollisionObjectWrapper.h>
#include <BulletCollision/CollisionDispatch/btConvexConcaveCollisionAlgorithm.h>
#include <BulletCollision/CollisionDispatch/btInternalEdgeUtility.h>
#include <BulletCollision/CollisionShapes/btMinkowskiSumShape.h>
#include <BulletCollision/CollisionShapes/btTriangleShape.h>
#include <algorithm>
#include <cmath>
#include <cstdint>
#include <map>
#include <vector>

struct NewtonWorld;
struct NewtonBody;
struct NewtonJoint;
struct NewtonCollision;
struct NewtonHingeSliderUpdateDesc { float m_accel, m_minFriction, m_maxFriction, m_timestep; };
typedef void (*NewtonApplyForceAndTorque)(const NewtonBody*);
typedef void (*NewtonSetTransform)(const NewtonBody*, const float*);
typedef unsigned (*NewtonHingeCallBack)(const NewtonJoint*, NewtonHingeSliderUpdateDesc*);

namespace
{
struct Obj { int id = 0; virtual ~Obj() {} };
std::vector<Obj*> table(1, nullptr);

int add(Obj* o) { o->id = (int)table.size(); table.push_back(o); return o->id; }
void drop(Obj* o) { table[o->id] = nullptr; delete o; }
template <class T> T* get(const void* h)
{
    intptr_t i = (intptr_t)h;
    return i > 0 && i < (intptr_t)table.size() ? dynamic_cast<T*>(table[i]) : nullptr;
}
template <class H> H* handle(Obj* o) { return o ? (H*)(intptr_t)o->id : nullptr; }

struct Coll : Obj
{
    btCollisionShape* prim = nullptr;  // the shape itself (box, sphere, cylinder, compound, tree)
    btCollisionShape* shape = nullptr; // what a body uses: prim, or prim wrapped at its offset
    btTransform offset = btTransform::getIdentity();
    btTriangleMesh* mesh = nullptr;
    btTriangleInfoMap* edges = nullptr; // a tree's shared edges, so that bodies slide across them
    std::vector<Coll*> parts;
    int refs = 1;
    ~Coll() override
    {
        if (shape != prim) delete shape;
        delete prim;
        delete mesh;
        delete edges;
    }
};

void release(Coll* c)
{
    if (!c || --c->refs > 0) return;
    std::vector<Coll*> parts = c->parts;
    drop(c);
    for (Coll* p : parts) release(p);
}

btTransform toTransform(const float* m)
{
    btScalar s[16];
    for (int i = 0; i < 16; i++) s[i] = m[i];
    btTransform t;
    t.setFromOpenGLMatrix(s); // OpenGL column-major memory is the D3D row-major layout
    return t;
}

void fromTransform(const btTransform& t, float* m)
{
    btScalar s[16];
    t.getOpenGLMatrix(s);
    for (int i = 0; i < 16; i++) m[i] = (float)s[i];
}

Coll* newColl(btCollisionShape* prim, const float* offset)
{
    Coll* c = new Coll();
    c->prim = c->shape = prim;
    if (offset)
    {
        c->offset = toTransform(offset);
        if (!(c->offset == btTransform::getIdentity()))
        {
            // A convex shape is moved to its offset as its sum with a point, so that it stays convex: Bullet's continuous
            // collision sweeps only convex bodies.
            static btSphereShape point(0);
            btMinkowskiSumShape* w = new btMinkowskiSumShape((btConvexShape*)prim, &point);
            w->setTransformA(c->offset);
            c->shape = w;
        }
    }
    add(c);
    return c;
}

struct World;
struct Joint;

struct Body : Obj
{
    World* world;
    Coll* coll;
    btRigidBody* rb;
    float mass = 0, inertia[3] = {0, 0, 0};
    int group = 0;
    btVector3 force = btVector3(0, 0, 0);
    NewtonApplyForceAndTorque forceCb = nullptr;
    NewtonSetTransform transformCb = nullptr;
    std::vector<Joint*> joints;
};

struct Joint : Obj
{
    World* world;
    Body* child;
    Body* parent; // null: attached to the world
    btTypedConstraint* c = nullptr;
    btHingeConstraint* hinge = nullptr;
    NewtonHingeCallBack hingeCb = nullptr;
    float stiffness = 0.9f;
};

struct Material { float staticFriction = 0.9f, kineticFriction = 0.5f, elasticity = 0.4f; };

// Contacts of a convex body against a tree, as a whole patch. Bullet adds the points it finds triangle by triangle to
// the pair's one manifold of four, keeping the deepest and whatever widens it so far; where a face sinks across the
// edge of a triangle it finds a way out sideways instead of the face's own corners, so a face that lands across several
// triangles keeps a few points off to one side, takes the impulse off centre and tumbles. Here the points of all the
// triangles are gathered, with the points of the body that lie under each triangle against its face (the deepest one,
// and around it the farthest ones a slightly tilted face meets: a box's corners, a cylinder's rim), and the manifold
// takes the four that span them.
const btScalar touching = 0.001f; // a point that far off the other body still touches it

struct Gathered { btVector3 normal, point, tri[3]; btScalar depth; int part, index; };

struct Gather : btManifoldResult, btTriangleCallback
{
    std::vector<Gathered> points;
    const btConvexShape* convex = nullptr;
    btTransform body, tree;
    Gather(btManifoldResult* out) : btManifoldResult(out->getBody0Wrap(), out->getBody1Wrap())
    {
        m_closestPointDistanceThreshold = out->m_closestPointDistanceThreshold;
    }
    void addContactPoint(const btVector3& normal, const btVector3& point, btScalar depth) override
    {
        if (depth > touching) return;
        bool first = m_body0Wrap->getCollisionShape()->getShapeType() == TRIANGLE_SHAPE_PROXYTYPE;
        const btVector3* v = ((const btTriangleShape*)(first ? m_body0Wrap : m_body1Wrap)->getCollisionShape())->m_vertices1;
        points.push_back({normal, point, {v[0], v[1], v[2]}, depth, first ? m_partId0 : m_partId1, first ? m_index0 : m_index1});
    }
    void processTriangle(btVector3* t, int part, int index) override
    {
        btVector3 v[3] = {tree * t[0], tree * t[1], tree * t[2]}, face = (v[1] - v[0]).cross(v[2] - v[0]);
        if (face.length2() < SIMD_EPSILON) return;
        btVector3 n = face.normalized() * (face.dot(body.getOrigin() - v[0]) < 0 ? -1 : 1), u, w; // toward the body
        btPlaneSpace1(n, u, w);
        bool round = convex->getShapeType() == SPHERE_SHAPE_PROXYTYPE || convex->getShapeType() == MULTI_SPHERE_SHAPE_PROXYTYPE;
        for (int k = 0; k <= (round ? 0 : 8); k++)
        {
            btVector3 dir = k == 0 ? -n : -n + (u * std::cos(k * SIMD_PI / 4) + w * std::sin(k * SIMD_PI / 4)) * 0.1f;
            btVector3 s = body * convex->localGetSupportingVertex(dir * body.getBasis());
            btScalar depth = n.dot(s - v[0]);
            btVector3 q = s - n * depth;
            bool under = depth <= touching;
            for (int j = 0; j < 3; j++) under = under && (v[(j + 1) % 3] - v[j]).cross(q - v[j]).dot(face) >= 0;
            if (under) points.push_back({n, q, {t[0], t[1], t[2]}, depth, part, index});
        }
    }
};

struct Patch : btConvexConcaveCollisionAlgorithm
{
    using btConvexConcaveCollisionAlgorithm::btConvexConcaveCollisionAlgorithm;

    void processCollision(const btCollisionObjectWrapper* w0, const btCollisionObjectWrapper* w1, const btDispatcherInfo& info, btManifoldResult* out) override
    {
        btManifoldArray manifolds;
        getAllContactManifolds(manifolds);
        manifolds[0]->clearManifold();
        Gather all(out);
        btConvexConcaveCollisionAlgorithm::processCollision(w0, w1, info, &all);
        out->setPersistentManifold(manifolds[0]);
        const btCollisionObjectWrapper* tree = w0->getCollisionShape()->isConcave() ? w0 : w1;
        const btCollisionObjectWrapper* body = tree == w0 ? w1 : w0;
        all.convex = (const btConvexShape*)body->getCollisionShape();
        all.body = body->getWorldTransform();
        all.tree = tree->getWorldTransform();
        btVector3 lo, hi;
        all.convex->getAabb(all.tree.inverse() * all.body, lo, hi);
        ((const btConcaveShape*)tree->getCollisionShape())->processAllTriangles(&all, lo, hi);
        std::vector<Gathered>& p = all.points;
        if (p.empty()) return;
        // The deepest point (of equally deep ones the farthest from the middle), the farthest from it, the farthest from
        // the line through the two, and the farthest on the other side of that line.
        btVector3 mid(0, 0, 0);
        btScalar deepest = BT_LARGE_FLOAT;
        for (Gathered& g : p) mid += g.point / btScalar(p.size()), deepest = std::min(deepest, g.depth);
        int a = -1;
        for (int i = 0; i < (int)p.size(); i++)
            if (p[i].depth <= deepest + touching && (a < 0 || p[i].point.distance2(mid) > p[a].point.distance2(mid))) a = i;
        std::vector<int> pick(1, a);
        btVector3 pa = p[a].point;
        auto take = [&](auto gain)
        {
            int k = -1;
            btScalar most = SIMD_EPSILON;
            for (int i = 0; i < (int)p.size(); i++)
                if (gain(p[i].point) > most) most = gain(p[i].point), k = i;
            if (k >= 0) pick.push_back(k);
            return k >= 0;
        };
        if (take([&](const btVector3& q) { return q.distance2(pa); }))
        {
            btVector3 ab = p[pick[1]].point - pa;
            if (take([&](const btVector3& q) { return ab.cross(q - pa).length2(); }))
            {
                btVector3 n = ab.cross(p[pick[2]].point - pa);
                take([&](const btVector3& q) { return -ab.cross(q - pa).dot(n); });
            }
        }
        for (int k : pick)
        {
            btTriangleShape tri(p[k].tri[0], p[k].tri[1], p[k].tri[2]);
            btCollisionObjectWrapper w(tree, &tri, tree->getCollisionObject(), tree->getWorldTransform(), p[k].part, p[k].index);
            if (tree == out->getBody0Wrap()) out->setBody0Wrap(&w), out->setShapeIdentifiersA(p[k].part, p[k].index);
            else out->setBody1Wrap(&w), out->setShapeIdentifiersB(p[k].part, p[k].index);
            out->addContactPoint(p[k].normal, p[k].point, p[k].depth);
            if (out->getBody0Wrap() == &w) out->setBody0Wrap(tree);
            else out->setBody1Wrap(tree);
        }
    }

    struct CreateFunc : btCollisionAlgorithmCreateFunc
    {
        bool swapped;
        CreateFunc(bool s) : swapped(s) {}
        btCollisionAlgorithm* CreateCollisionAlgorithm(btCollisionAlgorithmConstructionInfo& ci, const btCollisionObjectWrapper* a, const btCollisionObjectWrapper* b) override
        {
            return new (ci.m_dispatcher1->allocateCollisionAlgorithm(sizeof(Patch))) Patch(ci, a, b, swapped);
        }
    };
};

struct World : Obj
{
    btDefaultCollisionConfiguration config;
    Patch::CreateFunc patch{false}, swappedPatch{true};
    btCollisionDispatcher dispatcher{&config};
    btDbvtBroadphase broadphase;
    btSequentialImpulseConstraintSolver solver;
    btDiscreteDynamicsWorld dyn{&dispatcher, &broadphase, &solver, &config};
    std::vector<Body*> bodies;
    std::vector<Joint*> joints;
    std::map<std::pair<int, int>, Material> pairs;
    int groups = 0;
    World()
    {
        for (int i = 0; i < CONCAVE_SHAPES_START_HERE; i++) // every convex shape against a tree
        {
            dispatcher.registerCollisionCreateFunc(i, TRIANGLE_MESH_SHAPE_PROXYTYPE, &patch);
            dispatcher.registerCollisionCreateFunc(TRIANGLE_MESH_SHAPE_PROXYTYPE, i, &swappedPatch);
        }
        // A convex body against another convex body gets the points of a whole face: Bullet turns it a little three ways,
        // every step (5 is more than the four points a pair keeps), so that a rocking or rolling body's points stay fresh.
        config.setConvexConvexMultipointIterations(3, 5);
        dyn.setGravity(btVector3(0, 0, 0));
    }
    Material pair(int a, int b)
    {
        auto it = pairs.find(std::make_pair(std::min(a, b), std::max(a, b)));
        return it == pairs.end() ? Material() : it->second;
    }
};

// Per contact, the pair value of the two bodies' material groups. Bullet has one Coulomb coefficient: the kinetic one.
bool contactAdded(btManifoldPoint& cp, const btCollisionObjectWrapper* w0, int p0, int i0, const btCollisionObjectWrapper* w1, int p1, int i1)
{
    Body* a = (Body*)w0->getCollisionObject()->getUserPointer();
    Body* b = (Body*)w1->getCollisionObject()->getUserPointer();
    if (!a || !b) return false;
    // A contact on an edge between two faces of a tree takes the faces' normal (whichever way they are wound).
    int sides = BT_TRIANGLE_CONVEX_DOUBLE_SIDED | BT_TRIANGLE_CONCAVE_DOUBLE_SIDED;
    btAdjustInternalEdgeContacts(cp, w0, w1, p0, i0, sides);
    btAdjustInternalEdgeContacts(cp, w1, w0, p1, i1, sides);
    Material m = a->world->pair(a->group, b->group);
    cp.m_combinedFriction = m.kineticFriction;
    cp.m_combinedRestitution = m.elasticity;
    return true;
}

btTransform frameFrom(const float* pivot, const float* pin, int axis)
{
    btVector3 n = btVector3(pin[0], pin[1], pin[2]).normalized(), p, q;
    btPlaneSpace1(n, p, q);
    btMatrix3x3 b;
    if (axis == 0) b.setValue(n.x(), p.x(), q.x(), n.y(), p.y(), q.y(), n.z(), p.z(), q.z()); // twist axis X
    else b.setValue(p.x(), q.x(), n.x(), p.y(), q.y(), n.y(), p.z(), q.z(), n.z());          // hinge axis Z
    return btTransform(b, btVector3(pivot[0], pivot[1], pivot[2]));
}

btRigidBody& rigid(Body* b) { return b ? *b->rb : btTypedConstraint::getFixedBody(); }

void attach(Joint* j, btTypedConstraint* c)
{
    if (j->c)
    {
        j->world->dyn.removeConstraint(j->c);
        delete j->c;
    }
    j->c = c;
    c->setParam(BT_CONSTRAINT_ERP, j->stiffness);
    j->world->dyn.addConstraint(c, true); // Newton's default: the two bodies of a joint do not collide
    j->child->rb->activate(true);
}

Joint* newJoint(World* w, Body* child, Body* parent)
{
    Joint* j = new Joint();
    j->world = w;
    j->child = child;
    j->parent = parent;
    child->joints.push_back(j);
    if (parent) parent->joints.push_back(j);
    w->joints.push_back(j);
    add(j);
    return j;
}

void destroyJoint(Joint* j)
{
    World* w = j->world;
    w->dyn.removeConstraint(j->c);
    delete j->c;
    for (Body* b : {j->child, j->parent})
        if (b)
        {
            b->joints.erase(std::find(b->joints.begin(), b->joints.end(), j));
            b->rb->activate(true);
        }
    w->joints.erase(std::find(w->joints.begin(), w->joints.end(), j));
    drop(j);
}

void destroyBody(Body* b)
{
    World* w = b->world;
    while (!b->joints.empty()) destroyJoint(b->joints.back());
    for (int i = 0; i < w->dispatcher.getNumManifolds(); i++) // bodies resting on it wake up
    {
        btPersistentManifold* m = w->dispatcher.getManifoldByIndexInternal(i);
        if (m->getBody0() == b->rb) ((btCollisionObject*)m->getBody1())->activate(true);
        if (m->getBody1() == b->rb) ((btCollisionObject*)m->getBody0())->activate(true);
    }
    w->dyn.removeRigidBody(b->rb);
    delete b->rb;
    release(b->coll);
    w->bodies.erase(std::find(w->bodies.begin(), w->bodies.end(), b));
    drop(b);
}

// Bullet loses contacts on triangles much larger than the bodies (its guideline: edges below about 10 units),
// so a face is halved across its longest edge until it is that small.
void addTriangle(btTriangleMesh* mesh, const btVector3& a, const btVector3& b, const btVector3& c, int depth)
{
    btScalar ab = a.distance2(b), bc = b.distance2(c), ca = c.distance2(a);
    if (depth == 0 || std::max(ab, std::max(bc, ca)) <= 100) mesh->addTriangle(a, b, c);
    else if (ab >= bc && ab >= ca) addTriangle(mesh, a, (a + b) * 0.5f, c, depth - 1), addTriangle(mesh, (a + b) * 0.5f, b, c, depth - 1);
    else if (bc >= ca) addTriangle(mesh, a, b, (b + c) * 0.5f, depth - 1), addTriangle(mesh, a, (b + c) * 0.5f, c, depth - 1);
    else addTriangle(mesh, a, b, (c + a) * 0.5f, depth - 1), addTriangle(mesh, (c + a) * 0.5f, b, c, depth - 1);
}

bool isTree(Body* b) { return b->coll && b->coll->mesh; }

// Relative angular velocity of the hinge's child about the pin, same sign as the hinge angle.
float hingeOmega(Joint* j)
{
    btVector3 axis = j->child->rb->getWorldTransform().getBasis() * j->hinge->getAFrame().getBasis().getColumn(2);
    return (float)((j->child->rb->getAngularVelocity() - rigid(j->parent).getAngularVelocity()).dot(axis));
}
}

extern "C" {

NewtonWorld* NewtonCreate(void*, void*)
{
    gContactAddedCallback = contactAdded;
    World* w = new World();
    add(w);
    return handle<NewtonWorld>(w);
}

void NewtonDestroyAllBodies(NewtonWorld* world)
{
    if (World* w = get<World>(world))
        while (!w->bodies.empty()) destroyBody(w->bodies.back());
}

void NewtonDestroy(NewtonWorld* world)
{
    if (World* w = get<World>(world))
    {
        NewtonDestroyAllBodies(world);
        drop(w);
    }
}

// The engine steps exactly the given time; the minimum frame rate (Newton's sub-stepping bound) is not used.
void NewtonSetMinimumFrameRate(NewtonWorld*, float) {}

// 0 = exact, 1 = adaptive, n = n passes: mapped to the iterations of Bullet's iterative solver.
void NewtonSetSolverModel(NewtonWorld* world, int model)
{
    if (World* w = get<World>(world)) w->dyn.getSolverInfo().m_numIterations = model == 0 ? 50 : model == 1 ? 20 : model;
}

// Bullet has a single friction model.
void NewtonSetFrictionModel(NewtonWorld*, int) {}

void NewtonUpdate(NewtonWorld* world, float timestep)
{
    World* w = get<World>(world);
    if (!w || timestep <= 0) return;
    for (Joint* j : w->joints) // limits are asked every step: a hinge under a limit callback does not sleep
        if (j->hingeCb) j->child->rb->activate();
    std::vector<Body*> active;
    for (Body* b : std::vector<Body*>(w->bodies))
    {
        if (b->rb->isStaticObject() || !b->rb->isActive()) continue;
        active.push_back(b);
        b->force.setZero();
        if (b->forceCb) b->forceCb(handle<NewtonBody>(b));
    }
    for (Joint* j : std::vector<Joint*>(w->joints))
    {
        if (!j->hingeCb) continue;
        NewtonHingeSliderUpdateDesc desc = {0, -1e30f, 1e30f, timestep};
        if (j->hingeCb(handle<NewtonJoint>(j), &desc))
            j->hinge->enableAngularMotor(true, hingeOmega(j) + desc.m_accel * timestep, BT_LARGE_FLOAT);
        else
            j->hinge->enableMotor(false);
    }
    for (Body* b : active)
    {
        b->rb->clearForces();
        b->rb->applyCentralForce(b->force);
    }
    w->dyn.stepSimulation(timestep, 0);
    float m[16];
    for (Body* b : std::vector<Body*>(w->bodies))
    {
        bool moved = b->rb->isActive() || std::find(active.begin(), active.end(), b) != active.end();
        if (b->transformCb && !b->rb->isStaticObject() && moved)
        {
            fromTransform(b->rb->getWorldTransform(), m);
            b->transformCb(handle<NewtonBody>(b), m);
        }
    }
}

int NewtonMaterialCreateGroupID(NewtonWorld* world)
{
    World* w = get<World>(world);
    return w ? ++w->groups : 0;
}

void NewtonMaterialSetDefaultFriction(NewtonWorld* world, int id0, int id1, float staticFriction, float kineticFriction)
{
    if (World* w = get<World>(world))
    {
        Material& m = w->pairs[std::make_pair(std::min(id0, id1), std::max(id0, id1))];
        m.staticFriction = staticFriction;
        m.kineticFriction = kineticFriction;
    }
}

void NewtonMaterialSetDefaultElasticity(NewtonWorld* world, int id0, int id1, float elasticity)
{
    if (World* w = get<World>(world)) w->pairs[std::make_pair(std::min(id0, id1), std::max(id0, id1))].elasticity = elasticity;
}

NewtonCollision* NewtonCreateBox(NewtonWorld*, float dx, float dy, float dz, const float* offset)
{
    return handle<NewtonCollision>(newColl(new btBoxShape(btVector3(dx, dy, dz) * 0.5f), offset));
}

NewtonCollision* NewtonCreateSphere(NewtonWorld*, float rx, float ry, float rz, const float* offset)
{
    if (rx == ry && ry == rz) return handle<NewtonCollision>(newColl(new btSphereShape(rx), offset));
    btVector3 centre(0, 0, 0);
    btScalar one = 1;
    btMultiSphereShape* s = new btMultiSphereShape(&centre, &one, 1);
    s->setLocalScaling(btVector3(rx, ry, rz));
    return handle<NewtonCollision>(newColl(s, offset));
}

NewtonCollision* NewtonCreateCylinder(NewtonWorld*, float radius, float height, const float* offset)
{
    return handle<NewtonCollision>(newColl(new btCylinderShapeX(btVector3(height * 0.5f, radius, radius)), offset));
}

NewtonCollision* NewtonCreateCompoundCollision(NewtonWorld*, int count, NewtonCollision* const* parts)
{
    btCompoundShape* s = new btCompoundShape();
    Coll* c = newColl(s, nullptr);
    for (int i = 0; i < count; i++)
        if (Coll* p = get<Coll>(parts[i]))
        {
            s->addChildShape(p->offset, p->prim);
            p->refs++;
            c->parts.push_back(p);
        }
    return handle<NewtonCollision>(c);
}

NewtonCollision* NewtonCreateTreeCollision(NewtonWorld*, void*)
{
    Coll* c = newColl(nullptr, nullptr);
    c->mesh = new btTriangleMesh();
    return handle<NewtonCollision>(c);
}

void NewtonTreeCollisionBeginBuild(NewtonCollision* tree)
{
    Coll* c = get<Coll>(tree);
    if (!c || !c->mesh || c->prim) return;
    delete c->mesh;
    c->mesh = new btTriangleMesh();
}

void NewtonTreeCollisionAddFace(NewtonCollision* tree, int vertexCount, const float* vertices, int strideInBytes, int)
{
    Coll* c = get<Coll>(tree);
    if (!c || !c->mesh || c->prim) return;
    auto v = [&](int i) { const float* p = (const float*)((const char*)vertices + i * strideInBytes); return btVector3(p[0], p[1], p[2]); };
    for (int i = 2; i < vertexCount; i++) addTriangle(c->mesh, v(0), v(i - 1), v(i), 12);
}

void NewtonTreeCollisionEndBuild(NewtonCollision* tree, int)
{
    Coll* c = get<Coll>(tree);
    if (!c || !c->mesh || c->prim) return;
    if (c->mesh->getNumTriangles() > 0)
    {
        btBvhTriangleMeshShape* t = new btBvhTriangleMeshShape(c->mesh, true);
        c->edges = new btTriangleInfoMap();
        btGenerateInternalEdgeInfo(t, c->edges);
        c->prim = t;
    }
    else c->prim = new btEmptyShape();
    c->shape = c->prim;
}

void NewtonReleaseCollision(NewtonWorld*, NewtonCollision* collision) { release(get<Coll>(collision)); }

NewtonBody* NewtonCreateBody(NewtonWorld* world, NewtonCollision* collision)
{
    World* w = get<World>(world);
    if (!w) return nullptr;
    Body* b = new Body();
    b->world = w;
    b->coll = get<Coll>(collision);
    if (b->coll && b->coll->shape) b->coll->refs++;
    else b->coll = newColl(new btEmptyShape(), nullptr); // no (finished) collision: the body collides with nothing
    b->rb = new btRigidBody(0, nullptr, b->coll->shape);
    b->rb->setUserPointer(b);
    b->rb->setCollisionFlags(b->rb->getCollisionFlags() | btCollisionObject::CF_CUSTOM_MATERIAL_CALLBACK);
    b->rb->setDamping(0.1f, 0.1f); // Newton's default drag
    w->dyn.addRigidBody(b->rb);
    w->bodies.push_back(b);
    add(b);
    return handle<NewtonBody>(b);
}

void NewtonDestroyBody(NewtonWorld*, NewtonBody* body)
{
    if (Body* b = get<Body>(body)) destroyBody(b);
}

// Mass 0 makes the body static; a tree collision is static ground whatever the mass.
void NewtonBodySetMassMatrix(NewtonBody* body, float mass, float ixx, float iyy, float izz)
{
    Body* b = get<Body>(body);
    if (!b) return;
    if (isTree(b)) mass = ixx = iyy = izz = 0;
    b->mass = mass;
    b->inertia[0] = ixx; b->inertia[1] = iyy; b->inertia[2] = izz;
    b->world->dyn.removeRigidBody(b->rb);
    b->rb->setMassProps(mass, btVector3(ixx, iyy, izz));
    b->rb->updateInertiaTensor();
    btVector3 lo, hi; // continuous collision, so that thin bodies do not pass through the ground in one step
    b->rb->getCollisionShape()->getAabb(btTransform::getIdentity(), lo, hi);
    btScalar r = (hi - lo)[(hi - lo).minAxis()] * 0.5f;
    b->rb->setCcdMotionThreshold(mass > 0 ? r : 0);
    b->rb->setCcdSweptSphereRadius(r * 0.8f);
    if (mass == 0) b->rb->setLinearVelocity(btVector3(0, 0, 0)), b->rb->setAngularVelocity(btVector3(0, 0, 0));
    b->world->dyn.addRigidBody(b->rb);
    b->rb->activate(true);
}

void NewtonBodyGetMassMatrix(NewtonBody* body, float* mass, float* ixx, float* iyy, float* izz)
{
    Body* b = get<Body>(body);
    *mass = b ? b->mass : 0; *ixx = b ? b->inertia[0] : 0; *iyy = b ? b->inertia[1] : 0; *izz = b ? b->inertia[2] : 0;
}

void NewtonBodySetMatrix(NewtonBody* body, const float* matrix)
{
    Body* b = get<Body>(body);
    if (!b) return;
    btTransform t = toTransform(matrix);
    b->rb->setWorldTransform(t);
    b->rb->setInterpolationWorldTransform(t);
    b->world->dyn.updateSingleAabb(b->rb);
    if (!b->rb->isStaticObject()) b->rb->activate(true);
}

void NewtonBodyGetMatrix(NewtonBody* body, float* matrix)
{
    if (Body* b = get<Body>(body)) fromTransform(b->rb->getWorldTransform(), matrix);
}

void NewtonBodyGetVelocity(NewtonBody* body, float* velocity)
{
    Body* b = get<Body>(body);
    btVector3 v = b ? b->rb->getLinearVelocity() : btVector3(0, 0, 0);
    velocity[0] = v.x(); velocity[1] = v.y(); velocity[2] = v.z();
}

void NewtonBodySetOmega(NewtonBody* body, const float* omega)
{
    if (Body* b = get<Body>(body)) b->rb->setAngularVelocity(btVector3(omega[0], omega[1], omega[2]));
}

// Valid inside the force callback: the force applied during the coming step.
void NewtonBodySetForce(NewtonBody* body, const float* force)
{
    if (Body* b = get<Body>(body)) b->force = btVector3(force[0], force[1], force[2]);
}

void NewtonBodyAddForce(NewtonBody* body, const float* force)
{
    if (Body* b = get<Body>(body)) b->force += btVector3(force[0], force[1], force[2]);
}

void NewtonBodySetLinearDamping(NewtonBody* body, float damp)
{
    if (Body* b = get<Body>(body)) b->rb->setDamping(damp, b->rb->getAngularDamping());
}

// Bullet damps the angular velocity with one coefficient: the largest of the three.
void NewtonBodySetAngularDamping(NewtonBody* body, const float* damp)
{
    if (Body* b = get<Body>(body)) b->rb->setDamping(b->rb->getLinearDamping(), std::max(damp[0], std::max(damp[1], damp[2])));
}

void NewtonBodySetAutoFreeze(NewtonBody* body, int state)
{
    if (Body* b = get<Body>(body)) b->rb->forceActivationState(state ? ACTIVE_TAG : DISABLE_DEACTIVATION);
}

void NewtonWorldUnfreezeBody(NewtonWorld*, NewtonBody* body)
{
    if (Body* b = get<Body>(body)) b->rb->activate(true);
}

// The point's velocity changes by deltaVeloc: impulse J = K^-1 dv, K = 1/m - [r]x I^-1 [r]x (global space).
void NewtonAddBodyImpulse(NewtonBody* body, const float* deltaVeloc, const float* point)
{
    Body* b = get<Body>(body);
    if (!b || b->rb->getInvMass() == 0) return;
    btVector3 r = btVector3(point[0], point[1], point[2]) - b->rb->getCenterOfMassPosition();
    btMatrix3x3 skew(0, -r.z(), r.y(), r.z(), 0, -r.x(), -r.y(), r.x(), 0);
    btMatrix3x3 k = skew * b->rb->getInvInertiaTensorWorld() * skew;
    for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++) k[i][j] = (i == j ? b->rb->getInvMass() : 0) - k[i][j];
    b->rb->applyImpulse(k.inverse() * btVector3(deltaVeloc[0], deltaVeloc[1], deltaVeloc[2]), r);
    b->rb->activate(true);
}

void NewtonBodySetMaterialGroupID(NewtonBody* body, int id)
{
    if (Body* b = get<Body>(body)) b->group = id;
}

// State 1 (bodies of one joint chain may collide) is Bullet's behaviour: only a joint's own two bodies are filtered.
void NewtonBodySetJointRecursiveCollision(NewtonBody*, unsigned) {}

void NewtonBodySetForceAndTorqueCallback(NewtonBody* body, NewtonApplyForceAndTorque callback)
{
    if (Body* b = get<Body>(body)) b->forceCb = callback;
}

void NewtonBodySetTransformCallback(NewtonBody* body, NewtonSetTransform callback)
{
    if (Body* b = get<Body>(body)) b->transformCb = callback;
}

NewtonJoint* NewtonConstraintCreateBall(NewtonWorld* world, const float* pivot, NewtonBody* childBody, NewtonBody* parentBody)
{
    World* w = get<World>(world);
    Body* child = get<Body>(childBody);
    if (!w || !child) return nullptr;
    Joint* j = newJoint(w, child, get<Body>(parentBody));
    btVector3 p(pivot[0], pivot[1], pivot[2]);
    btRigidBody &a = rigid(j->child), &b = rigid(j->parent);
    attach(j, new btPoint2PointConstraint(a, b, a.getWorldTransform().inverse() * p, b.getWorldTransform().inverse() * p));
    return handle<NewtonJoint>(j);
}

// The child's pin axis stays within maxCone of the pin and twists at most maxTwist about it; 0 leaves either free.
void NewtonBallSetConeLimits(NewtonJoint* joint, const float* pin, float maxCone, float maxTwist)
{
    Joint* j = get<Joint>(joint);
    if (!j || j->hinge) return;
    btRigidBody &a = rigid(j->child), &b = rigid(j->parent);
    btVector3 p = ((btPoint2PointConstraint*)j->c)->getPivotInA();
    btVector3 pivotW = a.getWorldTransform() * p;
    float pv[3] = {(float)pivotW.x(), (float)pivotW.y(), (float)pivotW.z()};
    btTransform g = frameFrom(pv, pin, 0);
    btConeTwistConstraint* c = new btConeTwistConstraint(a, b, a.getWorldTransform().inverse() * g, b.getWorldTransform().inverse() * g);
    float cone = maxCone != 0 ? std::fabs(maxCone) : SIMD_2_PI, twist = maxTwist != 0 ? std::fabs(maxTwist) : SIMD_2_PI;
    c->setLimit(cone, cone, twist);
    attach(j, c);
}

NewtonJoint* NewtonConstraintCreateHinge(NewtonWorld* world, const float* pivot, const float* pin, NewtonBody* childBody, NewtonBody* parentBody)
{
    World* w = get<World>(world);
    Body* child = get<Body>(childBody);
    if (!w || !child) return nullptr;
    Joint* j = newJoint(w, child, get<Body>(parentBody));
    btTransform g = frameFrom(pivot, pin, 2);
    btRigidBody &a = rigid(j->child), &b = rigid(j->parent);
    j->hinge = new btHingeConstraint(a, b, a.getWorldTransform().inverse() * g, b.getWorldTransform().inverse() * g);
    attach(j, j->hinge);
    return handle<NewtonJoint>(j);
}

void NewtonHingeSetUserCallback(NewtonJoint* joint, NewtonHingeCallBack callback)
{
    Joint* j = get<Joint>(joint);
    if (j && j->hinge) j->hingeCb = callback;
}

// Angle of the child about the pin relative to the parent, 0 when the hinge was made.
float NewtonHingeGetJointAngle(NewtonJoint* joint)
{
    Joint* j = get<Joint>(joint);
    return j && j->hinge ? (float)j->hinge->getHingeAngle() : 0;
}

// The angular acceleration about the pin that brings the hinge to angle at the end of this step.
float NewtonHingeCalculateStopAlpha(NewtonJoint* joint, const NewtonHingeSliderUpdateDesc* desc, float angle)
{
    Joint* j = get<Joint>(joint);
    if (!j || !j->hinge || desc->m_timestep <= 0) return 0;
    float dt = desc->m_timestep;
    return ((angle - NewtonHingeGetJointAngle(joint)) / dt - hingeOmega(j)) / dt;
}

void NewtonJointSetStiffness(NewtonJoint* joint, float stiffness)
{
    Joint* j = get<Joint>(joint);
    if (!j) return;
    j->stiffness = stiffness;
    j->c->setParam(BT_CONSTRAINT_ERP, stiffness);
}

void NewtonDestroyJoint(NewtonWorld*, NewtonJoint* joint)
{
    if (Joint* j = get<Joint>(joint)) destroyJoint(j);
}
}
