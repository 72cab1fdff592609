# Newton 1.5x physics API handed on to Bullet (Debian libbullet-dev): libEvleDexNewton.so, mapped from Newton.dll.
LIBS += $(OUT)/libEvleDexNewton.so
$(OUT)/libEvleDexNewton.so: newton.cpp
	@mkdir -p $(OUT)
	$(CXX) $(CXXFLAGS) $(shell pkg-config --cflags bullet) -shared -o $@ $< $(shell pkg-config --libs bullet)
