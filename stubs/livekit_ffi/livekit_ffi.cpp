// Stand-in for LiveKit's liblivekit_ffi.so and the LiveKit server behind it, which can't be had
// here. It speaks the same C ABI and FFI messages, but its rooms live in this process: a
// participant's published audio reaches the streams of the others in the same room. No network,
// no codec and no echo cancelling; the audio processing requests leave the samples as they are.
#include "ffi.pb.h"

#include <google/protobuf/struct.pb.h>
#include <google/protobuf/util/json_util.h>

#include <condition_variable>
#include <cstdint>
#include <deque>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <thread>
#include <vector>

using namespace livekit::proto;

namespace {

struct Source {};

struct Track {
    std::shared_ptr<Source> source;
    std::string sid, name;
    bool muted = false, published = false;
};

struct Participant {
    std::string room, identity;
    uint64_t room_handle = 0;
    // Room events wait here until the participant sends ready_for_room_event.
    bool ready = false;
    std::vector<FfiEvent> waiting;
    std::vector<std::shared_ptr<Track>> published;
};

// What one handle owns; each kind of handle fills the fields it needs.
struct Owned {
    std::string response;
    std::shared_ptr<Participant> participant;
    std::shared_ptr<Source> source;
    std::shared_ptr<Track> track;
    bool stream = false;
    std::vector<int16_t> samples;
};

using Callback = void (*)(const uint8_t *, size_t);

std::mutex state_lock;
std::map<uint64_t, Owned> handles;
std::map<std::string, std::vector<std::shared_ptr<Participant>>> rooms;
uint64_t last_handle = 0, last_sid = 0;

// Events go out in order on one thread of their own, as the real library's do. The queue is
// never destroyed: that thread still waits on it at exit, and destroying a condition variable
// with a waiter blocks the process's exit for good.
Callback callback = nullptr;
std::mutex &queue_lock = *new std::mutex;
std::condition_variable &queue_filled = *new std::condition_variable;
std::deque<std::string> &queue = *new std::deque<std::string>;

uint64_t Own(Owned owned) {
    handles[++last_handle] = std::move(owned);
    return last_handle;
}

void Emit(const FfiEvent &event) {
    {
        std::lock_guard<std::mutex> guard(queue_lock);
        queue.push_back(event.SerializeAsString());
    }
    queue_filled.notify_one();
}

void Deliver() {
    for (;;) {
        std::unique_lock<std::mutex> guard(queue_lock);
        queue_filled.wait(guard, [] { return !queue.empty(); });
        std::string bytes = std::move(queue.front());
        queue.pop_front();
        guard.unlock();
        callback(reinterpret_cast<const uint8_t *>(bytes.data()), bytes.size());
    }
}

void EmitRoom(Participant &to, RoomEvent event) {
    FfiEvent wrapped;
    event.set_room_handle(to.room_handle);
    *wrapped.mutable_room_event() = std::move(event);
    if (to.ready) Emit(wrapped);
    else to.waiting.push_back(std::move(wrapped));
}

void Subscribe(Participant &to, const Participant &from, const std::shared_ptr<Track> &track) {
    RoomEvent event;
    auto *subscribed = event.mutable_track_subscribed();
    subscribed->set_participant_identity(from.identity);
    subscribed->mutable_track()->mutable_handle()->set_id(Own({.track = track}));
    auto *info = subscribed->mutable_track()->mutable_info();
    info->set_sid(track->sid);
    info->set_name(track->name);
    info->set_kind(KIND_AUDIO);
    EmitRoom(to, std::move(event));
}

std::string Base64Url(const std::string &text) {
    std::string out;
    int bits = 0;
    uint32_t value = 0;
    for (char c : text) {
        int digit = c >= 'A' && c <= 'Z' ? c - 'A' : c >= 'a' && c <= 'z' ? c - 'a' + 26
            : c >= '0' && c <= '9' ? c - '0' + 52 : c == '-' || c == '+' ? 62 : c == '_' || c == '/' ? 63 : -1;
        if (digit < 0) break;
        value = value << 6 | digit;
        bits += 6;
        if (bits >= 8) {
            bits -= 8;
            out.push_back(static_cast<char>(value >> bits & 0xff));
        }
    }
    return out;
}

// The participant's identity (sub) and room (video.room) from the access token's claims. The
// signature is not checked: only the call server that minted the token knows its key.
bool Claims(const std::string &token, std::string &identity, std::string &room) {
    auto first = token.find('.'), second = token.find('.', first + 1);
    if (first == std::string::npos || second == std::string::npos) return false;
    google::protobuf::Struct claims;
    if (!google::protobuf::util::JsonStringToMessage(Base64Url(token.substr(first + 1, second - first - 1)), &claims).ok())
        return false;
    auto &fields = claims.fields();
    auto video = fields.find("video");
    if (!fields.count("sub") || video == fields.end() || !video->second.struct_value().fields().count("room")) return false;
    identity = fields.at("sub").string_value();
    room = video->second.struct_value().fields().at("room").string_value();
    return !identity.empty() && !room.empty();
}

void Connect(const ConnectRequest &request, FfiEvent &done) {
    auto *connected = done.mutable_connect();
    connected->set_async_id(request.request_async_id());
    auto participant = std::make_shared<Participant>();
    if (!Claims(request.token(), participant->identity, participant->room)) {
        connected->set_error("invalid token");
        return;
    }
    auto *result = connected->mutable_result();
    participant->room_handle = Own({.participant = participant});
    result->mutable_room()->mutable_handle()->set_id(participant->room_handle);
    result->mutable_local_participant()->mutable_handle()->set_id(Own({.participant = participant}));
    auto &members = rooms[participant->room];
    for (auto &other : members) {
        result->add_participants()->mutable_participant()->mutable_handle()->set_id(Own({.participant = other}));
        for (auto &track : other->published) Subscribe(*participant, *other, track);
    }
    members.push_back(participant);
}

void Disconnect(uint64_t room_handle) {
    auto found = handles.find(room_handle);
    if (found == handles.end() || !found->second.participant) return;
    auto participant = found->second.participant;
    auto &members = rooms[participant->room];
    std::erase(members, participant);
    for (auto &track : participant->published) track->published = false;
    for (auto &other : members) {
        for (auto &track : participant->published) {
            RoomEvent event;
            event.mutable_track_unsubscribed()->set_participant_identity(participant->identity);
            event.mutable_track_unsubscribed()->set_track_sid(track->sid);
            EmitRoom(*other, std::move(event));
        }
        RoomEvent event;
        event.mutable_participant_disconnected()->set_participant_identity(participant->identity);
        EmitRoom(*other, std::move(event));
    }
    participant->published.clear();
    if (members.empty()) rooms.erase(participant->room);
}

void Capture(const CaptureAudioFrameRequest &request) {
    auto source = handles.find(request.source_handle());
    if (source == handles.end() || !source->second.source) return;
    const auto &info = request.buffer();
    auto *data = reinterpret_cast<const int16_t *>(info.data_ptr());
    std::vector<int16_t> samples(data, data + info.samples_per_channel() * info.num_channels());
    std::vector<uint64_t> streams;
    for (auto &[id, owned] : handles)
        if (owned.stream && owned.track->source == source->second.source && owned.track->published && !owned.track->muted)
            streams.push_back(id);
    for (uint64_t stream : streams) {
        uint64_t buffer = Own({.samples = samples});
        FfiEvent event;
        event.mutable_audio_stream_event()->set_stream_handle(stream);
        auto *frame = event.mutable_audio_stream_event()->mutable_frame_received()->mutable_frame();
        frame->mutable_handle()->set_id(buffer);
        *frame->mutable_info() = info;
        frame->mutable_info()->set_data_ptr(reinterpret_cast<uint64_t>(handles[buffer].samples.data()));
        Emit(event);
    }
}

// Answers one request; what the request also reports through the callback goes into done.
bool Handle(const FfiRequest &request, FfiResponse &response, FfiEvent &done) {
    switch (request.message_case()) {
    case FfiRequest::kConnect:
        response.mutable_connect()->set_async_id(request.connect().request_async_id());
        Connect(request.connect(), done);
        return true;
    case FfiRequest::kDisconnect:
        Disconnect(request.disconnect().room_handle());
        response.mutable_disconnect()->set_async_id(request.disconnect().request_async_id());
        done.mutable_disconnect()->set_async_id(request.disconnect().request_async_id());
        return true;
    case FfiRequest::kPublishTrack: {
        const auto &publish = request.publish_track();
        auto participant = handles.find(publish.local_participant_handle());
        auto track = handles.find(publish.track_handle());
        response.mutable_publish_track()->set_async_id(publish.request_async_id());
        done.mutable_publish_track()->set_async_id(publish.request_async_id());
        if (participant == handles.end() || !participant->second.participant || track == handles.end() || !track->second.track) {
            done.mutable_publish_track()->set_error("unknown participant or track");
            return true;
        }
        auto from = participant->second.participant;
        auto published = track->second.track;
        published->published = true;
        from->published.push_back(published);
        for (auto &other : rooms[from->room])
            if (other != from) Subscribe(*other, *from, published);
        done.mutable_publish_track()->mutable_publication()->mutable_handle()->set_id(Own({.track = published}));
        return true;
    }
    case FfiRequest::kCreateAudioTrack: {
        auto source = handles.find(request.create_audio_track().source_handle());
        if (source == handles.end() || !source->second.source) return false;
        auto track = std::make_shared<Track>(Track{source->second.source, "TR_" + std::to_string(++last_sid), request.create_audio_track().name()});
        auto *owned = response.mutable_create_audio_track()->mutable_track();
        owned->mutable_handle()->set_id(Own({.track = track}));
        owned->mutable_info()->set_sid(track->sid);
        owned->mutable_info()->set_name(track->name);
        owned->mutable_info()->set_kind(KIND_AUDIO);
        return true;
    }
    case FfiRequest::kLocalTrackMute: {
        auto track = handles.find(request.local_track_mute().track_handle());
        if (track == handles.end() || !track->second.track) return false;
        track->second.track->muted = request.local_track_mute().mute();
        response.mutable_local_track_mute()->set_muted(track->second.track->muted);
        return true;
    }
    case FfiRequest::kNewAudioStream: {
        auto track = handles.find(request.new_audio_stream().track_handle());
        if (track == handles.end() || !track->second.track) return false;
        response.mutable_new_audio_stream()->mutable_stream()->mutable_handle()->set_id(Own({.track = track->second.track, .stream = true}));
        return true;
    }
    case FfiRequest::kNewAudioSource:
        response.mutable_new_audio_source()->mutable_source()->mutable_handle()->set_id(Own({.source = std::make_shared<Source>()}));
        return true;
    case FfiRequest::kCaptureAudioFrame:
        Capture(request.capture_audio_frame());
        response.mutable_capture_audio_frame()->set_async_id(request.capture_audio_frame().request_async_id());
        done.mutable_capture_audio_frame()->set_async_id(request.capture_audio_frame().request_async_id());
        return true;
    case FfiRequest::kNewApm:
        response.mutable_new_apm()->mutable_apm()->mutable_handle()->set_id(Own({}));
        return true;
    case FfiRequest::kApmProcessStream:
        response.mutable_apm_process_stream();
        return true;
    case FfiRequest::kApmProcessReverseStream:
        response.mutable_apm_process_reverse_stream();
        return true;
    case FfiRequest::kApmSetStreamDelay:
        response.mutable_apm_set_stream_delay();
        return true;
    case FfiRequest::kReadyForRoomEvent: {
        auto room = handles.find(request.ready_for_room_event().room_handle());
        if (room == handles.end() || !room->second.participant) return false;
        auto &participant = *room->second.participant;
        participant.ready = true;
        for (auto &event : participant.waiting) Emit(event);
        participant.waiting.clear();
        response.mutable_ready_for_room_event();
        return true;
    }
    default:
        return false;
    }
}

}  // namespace

extern "C" {

__attribute__((visibility("default"))) void livekit_ffi_initialize(Callback cb, bool, const char *, const char *) {
    std::lock_guard<std::mutex> guard(state_lock);
    if (callback != nullptr) return;
    callback = cb;
    std::thread(Deliver).detach();
}

__attribute__((visibility("default"))) uint64_t livekit_ffi_request(const uint8_t *data, size_t length,
                                                                      const uint8_t **response, size_t *response_length) {
    FfiRequest request;
    FfiResponse answer;
    FfiEvent done;
    if (!request.ParseFromArray(data, static_cast<int>(length))) return 0;
    std::lock_guard<std::mutex> guard(state_lock);
    if (!Handle(request, answer, done)) return 0;
    uint64_t handle = Own({.response = answer.SerializeAsString()});
    *response = reinterpret_cast<const uint8_t *>(handles[handle].response.data());
    *response_length = handles[handle].response.size();
    // The callback follows the response, as it does from the real library.
    if (done.message_case() != FfiEvent::MESSAGE_NOT_SET) Emit(done);
    return handle;
}

__attribute__((visibility("default"))) bool livekit_ffi_drop_handle(uint64_t handle) {
    std::lock_guard<std::mutex> guard(state_lock);
    return handles.erase(handle) != 0;
}

}
