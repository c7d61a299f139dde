/*
 * Lets the user pick a folder, runs object detection on every image in it and shows one row of
 * tags per image in a grid. The click handler first checks the model file, then lists image files
 * recursively on the UI thread. It then hands the list to ProcessImagesPipeline on a thread-pool
 * thread. The pipeline loads one model for the whole run, decodes and detects each image in turn,
 * and translates each detected label to Chinese through TranslateLabel. Progress flows back
 * through a Progress<int> created on the UI thread, and the handler binds the finished list to the
 * grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SkiaSharp;
using YoloDotNet;
using YoloDotNet.ExecutionProvider.Cpu;
using YoloDotNet.Models;
using ObsaRix.Utils;

namespace ObsaRix.Test
{
    public partial class ImageRecognitionWindow : Window
    {
        /// <summary>
        /// A relative path, so File.Exists and Path.GetFullPath resolve it against the process's
        /// current working directory. If the program is started from another folder, the check
        /// fails even when the model sits beside the executable.
        /// </summary>
        private const string ModelPath = @"Model/yolov8n-oiv7.onnx";

        // OIV7 核心类别翻译字典
        private readonly Dictionary<string, string> _oiv7Translator = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // [泛化人像与服饰]
            { "Man", "男人" }, { "Woman", "女人" }, { "Boy", "男孩" }, { "Girl", "女孩" },
            { "Person", "人" }, { "Human face", "人脸" }, { "Human head", "人头" }, { "Human eye", "眼睛" },
            { "Human nose", "鼻子" }, { "Human mouth", "嘴巴" }, { "Human ear", "耳朵" }, { "Human hair", "头发" },
            { "Human arm", "手臂" }, { "Human hand", "手" }, { "Human leg", "腿" }, { "Human foot", "脚" },
            { "Clothing", "衣服" }, { "Footwear", "鞋子" }, { "Trousers", "裤子" }, { "Dress", "连衣裙" },
            { "Shirt", "衬衫" }, { "Skirt", "裙子" }, { "Suit", "西装" }, { "Jacket", "夹克" },
            { "Coat", "外套" }, { "Jeans", "牛仔裤" }, { "Hat", "帽子" }, { "Helmet", "头盔" },
            { "Glove", "手套" }, { "Scarf", "围巾" }, { "Socks", "袜子" }, { "Glasses", "眼镜" },
            { "Sunglasses", "墨镜" }, { "Watch", "手表" }, { "Bag", "包" }, { "Backpack", "背包" },
            { "Handbag", "手提包" }, { "Suitcase", "行李箱" }, { "Umbrella", "雨伞" }, { "Tie", "领带" },
            { "Swimwear", "泳装" },
            // [生物与自然]
            { "Dog", "狗" }, { "Cat", "猫" }, { "Bird", "鸟" }, { "Fish", "鱼" }, { "Insect", "昆虫" },
            { "Butterfly", "蝴蝶" }, { "Horse", "马" }, { "Pig", "猪" }, { "Cow", "牛" }, { "Sheep", "羊" },
            { "Chicken", "鸡" }, { "Duck", "鸭" }, { "Goose", "鹅" }, { "Elephant", "大象" }, { "Bear", "熊" },
            { "Lion", "狮子" }, { "Tiger", "老虎" }, { "Monkey", "猴子" }, { "Rabbit", "兔子" }, { "Snake", "蛇" },
            { "Frog", "青蛙" }, { "Turtle", "乌龟" }, { "Spider", "蜘蛛" }, { "Dinosaur", "恐龙(玩具)" }, { "Parrot", "鹦鹉" },
            { "Plant", "植物" }, { "Tree", "树" }, { "Flower", "花" }, { "Houseplant", "盆栽" }, { "Grass", "草" },
            { "Mountain", "山" }, { "Snow", "雪" }, { "Cloud", "云" }, { "Sky", "天空" }, { "Sun", "太阳" }, { "Water", "水" },
            // [交通工具]
            { "Car", "汽车" }, { "Vehicle", "车辆" }, { "Motorcycle", "摩托车" }, { "Bicycle", "自行车" }, { "Airplane", "飞机" },
            { "Helicopter", "直升机" }, { "Bus", "公交车" }, { "Truck", "卡车" }, { "Boat", "小船" }, { "Ship", "轮船" },
            { "Train", "火车" }, { "Wheel", "车轮" }, { "Tire", "轮胎" }, { "Traffic light", "红绿灯" },
            // [3C数码与家电]
            { "Mobile phone", "手机" }, { "Computer monitor", "显示器" }, { "Computer keyboard", "键盘" }, { "Computer mouse", "鼠标" },
            { "Laptop", "笔记本电脑" }, { "Tablet computer", "平板电脑" }, { "Camera", "相机" }, { "Television", "电视" },
            { "Headphones", "耳机" }, { "Microphone", "麦克风" }, { "Speaker", "音箱" }, { "Telephone", "电话" },
            { "Refrigerator", "冰箱" }, { "Oven", "烤箱" }, { "Microwave oven", "微波炉" }, { "Washing machine", "洗衣机" },
            { "Toaster", "烤面包机" }, { "Blender", "搅拌机" },
            // [室内用品与家具]
            { "Building", "建筑" }, { "House", "房子" }, { "Window", "窗户" }, { "Door", "门" },
            { "Desk", "书桌" }, { "Chair", "椅子" }, { "Table", "桌子" }, { "Bed", "床" }, { "Couch", "沙发" }, { "Cabinet", "柜子" },
            { "Shelf", "架子" }, { "Mirror", "镜子" }, { "Lamp", "灯" }, { "Clock", "时钟" }, { "Vase", "花瓶" },
            { "Toilet", "马桶" }, { "Bathtub", "浴缸" }, { "Sink", "水槽" }, { "Poster", "海报" },
            // [食物与餐饮]
            { "Food", "食物" }, { "Drink", "饮料" }, { "Bottle", "瓶子" }, { "Wine glass", "高脚杯" }, { "Coffee cup", "咖啡杯" },
            { "Cup", "杯子" }, { "Plate", "盘子" }, { "Bowl", "碗" }, { "Spoon", "勺子" }, { "Fork", "叉子" }, { "Knife", "刀" },
            { "Apple", "苹果" }, { "Banana", "香蕉" }, { "Orange", "橘子" }, { "Lemon", "柠檬" }, { "Strawberry", "草莓" },
            { "Grape", "葡萄" }, { "Watermelon", "西瓜" }, { "Bread", "面包" }, { "Cake", "蛋糕" }, { "Pizza", "披萨" },
            { "Hamburger", "汉堡" }, { "French fries", "薯条" }, { "Ice cream", "冰淇淋" }, { "Candy", "糖果" }, { "Cheese", "奶酪" }, { "Mushroom", "蘑菇" },
            // [图书、文具与乐器]
            { "Book", "书" }, { "Pen", "钢笔" }, { "Pencil", "铅笔" }, { "Paper", "纸" }, { "Box", "盒子" },
            { "Guitar", "吉他" }, { "Piano", "钢琴" }, { "Drum", "架子鼓" }, { "Violin", "小提琴" },
            { "Toy", "玩具" }, { "Ball", "球" }, { "Balloon", "气球" }, { "Teddy bear", "泰迪熊" },
            { "Sports equipment", "运动器材" }, { "Tennis racket", "网球拍" }, { "Baseball glove", "棒球手套" }, { "Coin", "硬币" }, 
            { "Skateboard", "滑板" }, { "Surfboard", "冲浪板" }, { "Snowboard", "滑雪板" },
            
            // --- 第二批次：人物属性与穿戴 ---
            { "Human beard", "胡须" }, { "Human body", "人体" }, { "Belt", "腰带" }, { "Boot", "靴子" },
            { "Earrings", "耳环" }, { "High heels", "高跟鞋" }, { "Miniskirt", "短裙" }, { "Necklace", "项链" },
            { "Shorts", "短裤" }, { "Sock", "袜子" }, { "Sandal", "凉鞋" }, { "Fashion accessory", "时尚配饰" },
            { "Luggage and bags", "箱包" }, { "Briefcase", "公文包" }, { "Cosmetics", "化妆品" }, { "Lipstick", "口红" },

            // --- 第二批次：动植物大集合 ---
            { "Animal", "动物" }, { "Ant", "蚂蚁" }, { "Bee", "蜜蜂" }, { "Beetle", "甲虫" }, { "Camel", "骆驼" },
            { "Cattle", "牛" }, { "Crab", "螃蟹" }, { "Crocodile", "鳄鱼" }, { "Deer", "鹿" }, { "Dolphin", "海豚" },
            { "Eagle", "鹰" }, { "Fox", "狐狸" }, { "Giraffe", "长颈鹿" }, { "Goat", "山羊" }, { "Goldfish", "金鱼" },
            { "Hamster", "仓鼠" }, { "Hedgehog", "刺猬" }, { "Hippopotamus", "河马" }, { "Jellyfish", "水母" },
            { "Kangaroo", "袋鼠" }, { "Koala", "考拉" }, { "Leopard", "豹子" }, { "Lizard", "蜥蜴" }, { "Lobster", "龙虾" },
            { "Mouse", "老鼠" }, { "Owl", "猫头鹰" }, { "Panda", "熊猫" }, { "Penguin", "企鹅" }, { "Raccoon", "浣熊" },
            { "Reptile", "爬行动物" }, { "Seahorse", "海马" }, { "Shark", "鲨鱼" }, { "Shrimp", "虾" }, { "Snail", "蜗牛" },
            { "Squirrel", "松鼠" }, { "Turkey", "火鸡" }, { "Whale", "鲸鱼" }, { "Zebra", "斑马" },

            // --- 第二批次：家居与装修细节 ---
            { "Alarm clock", "闹钟" }, { "Bench", "长凳" }, { "Bookcase", "书柜" }, { "Candle", "蜡烛" },
            { "Ceiling fan", "吊扇" }, { "Chest of drawers", "抽屉柜" }, { "Closet", "壁橱" }, { "Coffee table", "茶几" },
            { "Countertop", "台面" }, { "Curtain", "窗帘" }, { "Dishwasher", "洗碗机" }, { "Drawer", "抽屉" },
            { "Fireplace", "壁炉" }, { "Flowerpot", "花盆" }, { "Furniture", "家具" }, { "Hair dryer", "吹风机" },
            { "Home appliance", "家用电器" }, { "Kettle", "水壶" }, { "Kitchen & dining room table", "餐桌" }, { "Light bulb", "灯泡" },
            { "Light switch", "电灯开关" }, { "Nightstand", "床头柜" }, { "Pillow", "枕头" }, { "Remote control", "遥控器" },
            { "Shower", "淋浴" }, { "Stairs", "楼梯" }, { "Stool", "凳子" }, { "Tap", "水龙头" }, { "Toilet paper", "卫生纸" },
            { "Towel", "毛巾" }, { "Wardrobe", "衣柜" }, { "Waste container", "垃圾桶" }, { "Window blind", "百叶窗" },
            { "Picture frame", "相框" },

            // --- 第二批次：食物细分类 ---
            { "Baked goods", "烘焙食品" }, { "Beer", "啤酒" }, { "Broccoli", "西兰花" }, { "Cabbage", "卷心菜" },
            { "Carrot", "胡萝卜" }, { "Coconut", "椰子" }, { "Coffee", "咖啡" }, { "Cookie", "饼干" }, { "Cucumber", "黄瓜" },
            { "Dairy Product", "乳制品" }, { "Dessert", "甜点" }, { "Doughnut", "甜甜圈" }, { "Egg (Food)", "鸡蛋" },
            { "Fast food", "快餐" }, { "Fruit", "水果" }, { "Grapefruit", "葡萄柚" }, { "Hot dog", "热狗" }, { "Juice", "果汁" },
            { "Mango", "芒果" }, { "Milk", "牛奶" }, { "Pancake", "煎饼" }, { "Pasta", "意大利面" }, { "Peach", "桃子" },
            { "Pear", "梨" }, { "Pineapple", "菠萝" }, { "Popcorn", "爆米花" }, { "Potato", "土豆" }, { "Pumpkin", "南瓜" },
            { "Salad", "沙拉" }, { "Sandwich", "三明治" }, { "Seafood", "海鲜" }, { "Sushi", "寿司" }, { "Taco", "墨西哥卷饼" },
            { "Tea", "茶" }, { "Tomato", "西红柿" }, { "Vegetable", "蔬菜" }, { "Waffle", "华夫饼" }, { "Wine", "葡萄酒" },

            // --- 第二批次：其他交通工具与生活用品 ---
            { "Aircraft", "飞行器" }, { "Ambulance", "救护车" }, { "Taxi", "出租车" }, { "Van", "厢式货车" },
            { "Land vehicle", "陆地交通工具" }, { "Watercraft", "水上交通工具" }, { "Adhesive tape", "胶带" },
            { "Calculator", "计算器" }, { "Chopsticks", "筷子" }, { "Cutting board", "砧板" }, { "Drill (Tool)", "电钻" },
            { "Envelope", "信封" }, { "Eraser", "橡皮擦" }, { "Flashlight", "手电筒" }, { "Frying pan", "煎锅" },
            { "Hammer", "锤子" }, { "Ladder", "梯子" }, { "Printer", "打印机" }, { "Ruler", "尺子" }, { "Scissors", "剪刀" },
            { "Screwdriver", "螺丝刀" }, { "Stapler", "订书机" }, { "Toothbrush", "牙刷" }, { "Tool", "工具" }, { "Wrench", "扳手" },

            // --- 第二批次：运动与户外 ---
            { "Baseball bat", "棒球棒" }, { "Dumbbell", "哑铃" }, { "Football", "足球" }, { "Golf ball", "高尔夫球" },
            { "Ski", "滑雪板" }, { "Swimming pool", "游泳池" }, { "Tennis ball", "网球" }, { "Tent", "帐篷" },
            { "Treadmill", "跑步机" }, { "Volleyball (Ball)", "排球" },

            // --- 第二批次：医疗与户外环境 ---
            { "Medical equipment", "医疗设备" }, { "Stethoscope", "听诊器" }, { "Syringe", "注射器" }, { "Wheelchair", "轮椅" },
            { "Fire hydrant", "消防栓" }, { "Stop sign", "停车标志" }, { "Street light", "路灯" }, { "Traffic sign", "交通标志" },
            { "Palm tree", "棕榈树" }, { "Rose", "玫瑰" }, { "Common sunflower", "向日葵" }, { "Christmas tree", "圣诞树" },

            // --- 第三批次：稀有与罕见目标 ---
            { "Accordion", "手风琴" }, { "Alpaca", "羊驼" }, { "Antelope", "羚羊" }, { "Armadillo", "犰狳" },
            { "Artichoke", "洋蓟" }, { "Auto part", "汽车零部件" }, { "Axe", "斧头" }, { "Bagel", "贝果" },
            { "Balance beam", "平衡木" }, { "Band-aid", "创可贴" }, { "Banjo", "班卓琴" }, { "Barge", "驳船" },
            { "Barrel", "桶" }, { "Bat (Animal)", "蝙蝠" }, { "Bathroom accessory", "浴室用品" }, { "Bathroom cabinet", "浴室柜" },
            { "Beaker", "烧杯" }, { "Beehive", "蜂巢" }, { "Bell pepper", "甜椒" }, { "Bicycle helmet", "自行车头盔" },
            { "Bicycle wheel", "自行车车轮" }, { "Bidet", "坐浴盆" }, { "Billboard", "广告牌" }, { "Billiard table", "台球桌" },
            { "Binoculars", "双筒望远镜" }, { "Blue jay", "蓝松鸦" }, { "Bomb", "炸弹" }, { "Bottle opener", "开瓶器" },
            { "Bow and arrow", "弓箭" }, { "Bowling equipment", "保龄球器材" }, { "Brassiere", "文胸" }, { "Bronze sculpture", "青铜雕塑" },
            { "Brown bear", "棕熊" }, { "Bull", "公牛" }, { "Burrito", "墨西哥卷饼" }, { "Bust", "半身雕像" },
            { "Cabinetry", "橱柜" }, { "Cake stand", "蛋糕架" }, { "Can opener", "开罐器" }, { "Canary", "金丝雀" },
            { "Cannon", "大炮" }, { "Canoe", "独木舟" }, { "Cantaloupe", "哈密瓜" }, { "Carnivore", "食肉动物" },
            { "Cart", "手推车" }, { "Cassette deck", "卡式录音机" }, { "Castle", "城堡" }, { "Cat furniture", "猫家具" },
            { "Caterpillar", "毛毛虫" }, { "Cello", "大提琴" }, { "Centipede", "蜈蚣" }, { "Chainsaw", "电锯" },
            { "Cheetah", "猎豹" }, { "Chime", "风铃" }, { "Chisel", "凿子" }, { "Cocktail", "鸡尾酒" },
            { "Cocktail shaker", "调酒器" }, { "Coffeemaker", "咖啡机" }, { "Common fig", "无花果" }, { "Container", "容器" },
            { "Convenience store", "便利店" }, { "Cooking spray", "烹饪喷雾" }, { "Corded phone", "有线电话" }, { "Cowboy hat", "牛仔帽" },
            { "Cream", "奶油" }, { "Cricket ball", "板球" }, { "Croissant", "牛角包" }, { "Crown", "皇冠" },
            { "Crutch", "拐杖" }, { "Cupboard", "橱柜" }, { "Dagger", "匕首" }, { "Diaper", "尿布" },
            { "Dice", "骰子" }, { "Digital clock", "电子钟" }, { "Dog bed", "狗窝" }, { "Doll", "玩偶" },
            { "Door handle", "门把手" }, { "Dragonfly", "蜻蜓" }, { "Drinking straw", "吸管" }, { "Face powder", "粉饼" },
            { "Facial tissue holder", "纸巾盒" }, { "Falcon", "隼" }, { "Fax", "传真机" }, { "Fedora", "礼帽" },
            { "Filing cabinet", "文件柜" }, { "Flag", "旗帜" }, { "Flute", "长笛" }, { "Flying disc", "飞盘" },
            { "Food processor", "食品加工机" }, { "Football helmet", "橄榄球头盔" }, { "Fountain", "喷泉" }, { "French horn", "圆号" },
            { "Garden Asparagus", "芦笋" }, { "Gas stove", "燃气灶" }, { "Goggles", "护目镜" }, { "Golf cart", "高尔夫球车" },
            { "Gondola", "缆车" }, { "Grinder", "研磨机" }, { "Guacamole", "鳄梨酱" }, { "Hair spray", "发胶" },
            { "Hand dryer", "干手机" }, { "Handgun", "手枪" }, { "Harbor seal", "港海豹" }, { "Harmonica", "口琴" },
            { "Harp", "竖琴" }, { "Harpsichord", "羽管键琴" }, { "Heater", "取暖器" }, { "Hiking equipment", "徒步装备" },
            { "Honeycomb", "蜂窝" }, { "Horizontal bar", "单杠" }, { "Humidifier", "加湿器" }, { "Indoor rower", "划船机" },
            { "Infant bed", "婴儿床" }, { "Invertebrate", "无脊椎动物" }, { "Ipod", "iPod播放器" }, { "Isopod", "等足类动物" },
            { "Jacuzzi", "按摩浴缸" }, { "Jaguar (Animal)", "美洲豹" }, { "Jet ski", "水上摩托" }, { "Jug", "水罐" },
            { "Kitchen appliance", "厨房电器" }, { "Kitchen knife", "菜刀" }, { "Kitchen utensil", "厨房用具" }, { "Kitchenware", "厨具" },
            { "Kite", "风筝" }, { "Ladle", "汤勺" }, { "Ladybug", "瓢虫" }, { "Lantern", "灯笼" },
            { "Lavender (Plant)", "薰衣草" }, { "Lighthouse", "灯塔" }, { "Lily", "百合花" }, { "Limousine", "豪华轿车" },
            { "Loveseat", "双人沙发" }, { "Lynx", "猞猁" }, { "Magpie", "喜鹊" }, { "Mammal", "哺乳动物" },
            { "Maple", "枫树" }, { "Maracas", "沙锤" }, { "Marine invertebrates", "海洋无脊椎动物" }, { "Marine mammal", "海洋哺乳动物" },
            { "Measuring cup", "量杯" }, { "Mechanical fan", "电风扇" }, { "Missile", "导弹" }, { "Mixer", "搅拌器" },
            { "Mixing bowl", "搅拌碗" }, { "Moths and butterflies", "蛾和蝴蝶" }, { "Muffin", "松饼" }, { "Mug", "马克杯" },
            { "Mule", "骡子" }, { "Musical instrument", "乐器" }, { "Musical keyboard", "电子琴" }, { "Nail (Construction)", "钉子" },
            { "Oboe", "双簧管" }, { "Office building", "办公楼" }, { "Office supplies", "办公用品" }, { "Organ (Musical Instrument)", "管风琴" },
            { "Ostrich", "鸵鸟" }, { "Otter", "水獭" }, { "Oyster", "牡蛎" }, { "Paddle", "船桨" },
            { "Paper cutter", "切纸机" }, { "Paper towel", "厨房纸巾" }, { "Parachute", "降落伞" }, { "Parking meter", "停车计时器" },
            { "Pastry", "糕点" }, { "Pencil case", "铅笔盒" }, { "Pencil sharpener", "卷笔刀" }, { "Perfume", "香水" },
            { "Personal care", "个人护理用品" }, { "Personal flotation device", "救生衣" }, { "Picnic basket", "野餐篮" }, { "Pitcher (Container)", "大水罐" },
            { "Pizza cutter", "披萨刀" }, { "Plastic bag", "塑料袋" }, { "Platter", "大盘子" }, { "Plumbing fixture", "卫浴洁具" },
            { "Polar bear", "北极熊" }, { "Pomegranate", "石榴" }, { "Porch", "门廊" }, { "Porcupine", "豪猪" },
            { "Power plugs and sockets", "电源插头和插座" }, { "Pressure cooker", "压力锅" }, { "Pretzel", "椒盐卷饼" }, { "Punching bag", "拳击沙袋" },
            { "Racket", "球拍" }, { "Radish", "萝卜" }, { "Ratchet (Device)", "棘轮扳手" }, { "Raven", "乌鸦" },
            { "Rays and skates", "鳐鱼" }, { "Red panda", "小熊猫" }, { "Rhinoceros", "犀牛" }, { "Rifle", "步枪" },
            { "Ring binder", "活页夹" }, { "Rocket", "火箭" }, { "Roller skates", "轮滑鞋" }, { "Rugby ball", "橄榄球" },
            { "Salt and pepper shakers", "调味瓶" }, { "Saucer", "茶碟" }, { "Saxophone", "萨克斯" }, { "Scale", "秤" },
            { "Scoreboard", "记分牌" }, { "Scorpion", "蝎子" }, { "Sculpture", "雕塑" }, { "Sea lion", "海狮" },
            { "Sea turtle", "海龟" }, { "Seat belt", "安全带" }, { "Segway", "平衡车" }, { "Serving tray", "托盘" },
            { "Sewing machine", "缝纫机" }, { "Shellfish", "贝类" }, { "Shotgun", "霰弹枪" }, { "Skull", "头骨" },
            { "Skunk", "臭鼬" }, { "Skyscraper", "摩天大楼" }, { "Slow cooker", "慢炖锅" }, { "Snack", "零食" },
            { "Snowman", "雪人" }, { "Snowmobile", "雪地摩托" }, { "Snowplow", "扫雪车" }, { "Soap dispenser", "洗手液瓶" },
            { "Sofa bed", "沙发床" }, { "Sombrero", "墨西哥宽檐帽" }, { "Sparrow", "麻雀" }, { "Spatula", "锅铲" },
            { "Spice rack", "调料架" }, { "Sports uniform", "运动服" }, { "Squash (Plant)", "南瓜类蔬菜" }, { "Squid", "鱿鱼" },
            { "Starfish", "海星" }, { "Stationary bicycle", "健身自行车" }, { "Stretcher", "担架" }, { "Studio couch", "长沙发" },
            { "Submarine", "潜艇" }, { "Submarine sandwich", "潜艇三明治" }, { "Sun hat", "遮阳帽" }, { "Swan", "天鹅" },
            { "Swim cap", "泳帽" }, { "Sword", "剑" }, { "Table tennis racket", "乒乓球拍" }, { "Tableware", "餐具" },
            { "Tank", "坦克" }, { "Tart", "水果挞" }, { "Teapot", "茶壶" }, { "Tiara", "皇冠头饰" },
            { "Tick", "蜱虫" }, { "Tin can", "罐头" }, { "Torch", "火炬" }, { "Tortoise", "陆龟" },
            { "Tower", "塔" }, { "Training bench", "训练凳" }, { "Tree house", "树屋" }, { "Tripod", "三脚架" },
            { "Trombone", "长号" }, { "Trumpet", "小号" }, { "Unicycle", "独轮车" }, { "Vehicle registration plate", "车牌" },
            { "Waffle iron", "华夫饼机" }, { "Wall clock", "挂钟" }, { "Weapon", "武器" }, { "Whisk", "打蛋器" },
            { "Whiteboard", "白板" }, { "Willow", "柳树" }, { "Wine rack", "酒架" }, { "Winter melon", "冬瓜" },
            { "Wok", "炒锅" }, { "Wood-burning stove", "燃木炉" }, { "Woodpecker", "啄木鸟" }, { "Worm", "蠕虫" }, { "Zucchini", "西葫芦" }
        };
        /// <summary>
        /// The window always opens, even without the model. EnsureEnvironment only warns, and the
        /// click handler repeats the check before any work starts.
        /// </summary>
        public ImageRecognitionWindow()
        {
            InitializeComponent();
            EnsureEnvironment();
        }

        /// <summary>
        /// Runs once at construction and only shows an error box. It disables no control, so the
        /// user can still press the scan button and get the shorter error there.
        /// </summary>
        private void EnsureEnvironment()
        {
            if (!File.Exists(ModelPath))
            {
                DarkMessageBox.Show(
                    $"严重警告：找不到模型文件！\n请确保已导出 oiv7 模型，并放置在：\n{Path.GetFullPath(ModelPath)}",
                    "环境缺失", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The dictionary is built with OrdinalIgnoreCase, so the lookup ignores case, and the key
        /// is trimmed first. For example, " dog " becomes "dog", which matches "Dog" and returns
        /// "狗". An unknown label is returned unchanged and untrimmed, so "Foo " stays "Foo ". A
        /// null, empty or whitespace-only label becomes an empty string. The collection initializer
        /// calls Add for each pair, so any key repeated, even with different casing, would throw
        /// when the window is constructed.
        /// </summary>
        private string TranslateLabel(string englishLabel)
        {
            if (string.IsNullOrWhiteSpace(englishLabel)) return "";
            return _oiv7Translator.TryGetValue(englishLabel.Trim(), out string chinese) ? chinese : englishLabel;
        }

        /// <summary>
        /// An async void event handler, so exceptions not caught inside it would reach the
        /// dispatcher. For that reason the directory scan and the pipeline each sit in their own
        /// try block.
        /// </summary>
        private async void BtnSelectFolder_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the constructor's check because the model file could be removed or still be
            // missing after the window opened.
            if (!File.Exists(ModelPath))
            {
                DarkMessageBox.Show("缺少模型文件，无法启动任务。", "错误");
                return;
            }

            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择需要扫描的图库目录" };
            // ShowDialog returns a nullable bool, and comparing with true treats both false and
            // null as a cancel. On a cancel, nothing on the window changes.
            if (dialog.ShowDialog() == true)
            {
                string selectedPath = dialog.FolderName;
                TxtFolderPath.Text = selectedPath;

                // Each pattern is searched separately and the results are concatenated. An image
                // type not listed here, such as gif or tiff, is never found.
                string[] extensions = { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" };
                List<string> imageFiles;
                try
                {
                    // RecurseSubdirectories walks the whole tree, and IgnoreInaccessible skips
                    // folders that would throw access-denied. AttributesToSkip = 0 overrides the
                    // default of skipping hidden and system files, so those are scanned too.
                    // ToList forces the enumeration inside the try, so errors surface here. This
                    // whole scan runs synchronously on the UI thread, before any await.
                    imageFiles = extensions.SelectMany(pattern => Directory.GetFiles(selectedPath, pattern, new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 })).ToList();
                }
                catch (Exception ex)
                {
                    DarkMessageBox.Show($"无法读取目录：{ex.Message}", "错误");
                    return;
                }

                // An empty folder, or one holding only unsupported types, ends here before the
                // button is disabled or the progress bar is touched.
                if (imageFiles.Count == 0)
                {
                    DarkMessageBox.Show("未找到受支持的图片文件。", "提示");
                    return;
                }

                // The button is disabled for the whole run so a second scan can't start over the
                // first. It is enabled again after the results are bound or the run fails.
                var btn = (System.Windows.Controls.Button)sender;
                btn.IsEnabled = false;
                // The bar runs from 0 to the file count, and each processed file raises the
                // reported value by one. Every attempt counts, failed ones included, so the bar
                // reaches Maximum exactly.
                PrgBar.Maximum = imageFiles.Count;
                PrgBar.Value = 0;

                // Progress<int> captures the UI thread's synchronization context when it is
                // constructed here. Its callback then runs on the UI thread even though Report is
                // called from the thread-pool thread, which is why it may touch PrgBar and
                // TxtStatus directly.
                var progressIndicator = new Progress<int>(report =>
                {
                    PrgBar.Value = report;
                    // For example, after the third of ten files this shows "处理中: 3 / 10".
                    TxtStatus.Text = $"处理中: {report} / {imageFiles.Count}";
                });

                List<ImageTagResult> results;
                try
                {
                    // Task.Run keeps decoding and inference off the UI thread so the window stays
                    // responsive. Per-image errors are swallowed inside the pipeline, so what
                    // reaches this catch is mainly a failure outside the per-image loop, such as
                    // creating the model.
                    results = await Task.Run(() => ProcessImagesPipeline(imageFiles, progressIndicator));
                }
                catch (Exception ex)
                {
                    // On failure the grid keeps whatever it showed before, and the button is
                    // re-enabled so the user can try again.
                    TxtStatus.Text = "处理失败。";
                    DarkMessageBox.Show($"任务失败：{ex.Message}", "错误");
                    btn.IsEnabled = true;
                    return;
                }

                // The list can be shorter than imageFiles because undecodable or failing images
                // add no row. With 10 files and 2 failures, the bar reaches 10 but the status
                // reports 8.
                DgResults.ItemsSource = results;
                TxtStatus.Text = $"处理完成！成功解析 {results.Count} 张图片。";
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it must not touch window controls; its only link back
        /// to the UI is progress.Report. Images are processed one at a time in file-list order, and
        /// the returned list keeps that order minus skipped files.
        /// </summary>
        private List<ImageTagResult> ProcessImagesPipeline(List<string> filePaths, IProgress<int> progress)
        {
            // This list is local to the pipeline and handed back as the return value, so no
            // UI-bound collection is modified from the worker thread.
            var results = new List<ImageTagResult>();

            // The model is loaded once for the whole run rather than once per image. The using
            // declaration disposes it when the method returns, which happens after the loop ends
            // or when an exception leaves the method.
            using var yolo = new Yolo(new YoloOptions
            {
                ExecutionProvider = new CpuExecutionProvider(ModelPath)
            });

            // Counts attempts, not successes, and is only ever raised in the finally block below.
            int processedCount = 0;
            foreach (var path in filePaths)
            {
                try
                {
                    // Decode returns null for files it cannot read as an image, and such a file is
                    // skipped without a row. The continue sits inside the try, so the finally
                    // block still counts it. The bitmap is disposed at the end of each iteration.
                    using var bitmap = SKBitmap.Decode(path);
                    if (bitmap == null) continue;

                    // IoU 阈值设为 0.7，更偏向于保留略微重叠的物体。
                    var detections = yolo.RunObjectDetection(bitmap, confidence: 0.35, iou: 0.7);

                    // Labels are translated before Distinct, so duplicates merge by their Chinese
                    // text. For example, detections Dog, Dog and Person become "狗" and "人", and
                    // "Sock" and "Socks" both collapse into one "袜子". The query is deferred, so
                    // Any and Join below each run it.
                    var identifiedTags = detections.Select(r => TranslateLabel(r.Label.Name)).Distinct();
                    // An image with no detections above the threshold is still listed, with "未分类"
                    // as its tag string. The worked example above joins to "狗, 人".
                    string tagString = identifiedTags.Any() ? string.Join(", ", identifiedTags) : "未分类";

                    // Records the local clock time when this image finished, as hours, minutes and
                    // seconds only, with no date.
                    string timeStr = DateTime.Now.ToString("HH:mm:ss");

                    results.Add(new ImageTagResult
                    {
                        FilePath = path,
                        Tags = tagString,
                        ProcessedTime = timeStr
                    });
                }
                catch (Exception)
                {
                    // Any per-image exception, whether from decoding or detection, drops that
                    // image silently. No row and no message is produced, and the loop moves to the
                    // next file.
                    continue;
                }
                finally
                {
                    // The finally block runs on success, on the null-bitmap continue and on a
                    // caught exception alike. That guarantees the final report equals
                    // filePaths.Count.
                    processedCount++;
                    progress.Report(processedCount);
                }
            }
            return results;
        }

        /// <summary>
        /// The row type bound to DgResults. Its public get/set properties are what the grid's
        /// columns read. All three are strings, and each stays null unless it is set.
        /// </summary>
        public class ImageTagResult
        {
            public string FilePath { get; set; }
            public string Tags { get; set; }
            public string ProcessedTime { get; set; }
        }
    }
}
