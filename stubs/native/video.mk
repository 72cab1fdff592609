# Stand-in for the engine's native video-texture renderer (Dll.path) over FFmpeg's libraries.
LIBS += $(OUT)/libEvleDexVideo.so
$(OUT)/libEvleDexVideo.so: video.c
	@mkdir -p $(OUT)
	$(CC) $(CFLAGS) $(shell pkg-config --cflags libavformat libavcodec libavutil libswscale) -shared -o $@ $< $(shell pkg-config --libs libavformat libavcodec libavutil libswscale) -lm
